/*
 * Turns each configured ICE entry with a non-blank URL into a connection string. Entries whose
 * kind is "turn" become "turn:" strings with the static username and credential embedded; every
 * other kind becomes a "stun:" string.
 */
using Drametia.Infrastructure;

namespace Drametia.Services.Implementation;

/// <summary>
/// Entrega los ICE servers declarados en configuración. Si la entrada es TURN usa
/// el usuario/credencial estáticos.
/// </summary>
public sealed class ConfigTurnCredentialProvider : ITurnCredentialProvider
{
    private readonly AppSettings _settings;

    public ConfigTurnCredentialProvider(AppSettings settings)
    {
        _settings = settings;
    }

    public IReadOnlyList<string> GetIceServerStrings()
    {
        var list = new List<string>();
        foreach (var ice in _settings.IceServers)
        {
            if (string.IsNullOrWhiteSpace(ice.Url)) continue;
            // The kind match ignores case. An empty or unknown kind falls through to STUN.
            if (ice.Kind.Equals("turn", StringComparison.OrdinalIgnoreCase))
            {
                // With username "u", credential "p" and URL "h:3478", the result is
                // "turn:u:p@h:3478". An empty username drops the whole prefix, even if a
                // credential is set.
                var auth = string.IsNullOrEmpty(ice.Username) ? string.Empty : $"{ice.Username}:{ice.Credential}@";
                list.Add($"turn:{auth}{ice.Url}");
            }
            else
            {
                list.Add($"stun:{ice.Url}");
            }
        }
        return list;
    }
}
