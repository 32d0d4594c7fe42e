namespace Drametia.Infrastructure;

/// <summary>
/// Deriva la URL base HTTP a partir de la URL de señalización (WebSocket), para llamar a la API
/// REST del servicio (p. ej. la subida de actualizaciones). Convierte wss:// en https:// y ws:// en
/// http:// y conserva host y puerto, sustituyendo la ruta por <paramref name="path"/>.
/// </summary>
public static class SignalingUrl
{
    public static string? BuildApiUrl(string signalingUrl, string path)
    {
        // Blank or relative URLs give null.
        if (string.IsNullOrWhiteSpace(signalingUrl) || !Uri.TryCreate(signalingUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Schemes other than ws and wss are kept as they are.
        var scheme = uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase)
            ? "https"
            : uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase)
                ? "http"
                : uri.Scheme;

        // La consulta (?limit=…) va aparte: en la ruta se escaparía como %3F.
        int query = path.IndexOf('?');
        var builder = query < 0 ? new UriBuilder(scheme, uri.Host, uri.Port, path) : new UriBuilder(scheme, uri.Host, uri.Port, path[..query], path[query..]);
        return builder.Uri.ToString();
    }
}
