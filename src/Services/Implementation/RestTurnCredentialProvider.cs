/*
 * Builds the ICE server list as URI strings by merging the static STUN/TURN entries from settings
 * with short-lived TURN credentials fetched over HTTP from the signaling server.
 * GetIceServerStrings first formats the configured entries, then calls GetOrFetchTurnCredentials,
 * which keeps one cached response behind a lock and refetches only when it is missing or close to
 * expiry. Fetched URLs get the username and credential spliced in by InsertCredentials before
 * being appended. A failed fetch falls back to the previously cached response, so the configured
 * entries are still returned when the endpoint is unreachable.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Drametia.Infrastructure;

namespace Drametia.Services.Implementation;

/// <summary>
/// Respuesta de <c>GET /api/turn-credentials</c>: credenciales TURN de corta duración.
/// </summary>
public sealed class TurnCredentialsDto
{
    /// <summary>
    /// An empty list makes the response count as incomplete, so it is not cached.
    /// </summary>
    public List<string> Urls { get; set; } = new();

    public string Username { get; set; } = string.Empty;

    public string Credential { get; set; } = string.Empty;

    /// <summary>
    /// Lifetime in seconds; zero or negative becomes 3600, and anything under 60 is raised to 60
    /// when caching.
    /// </summary>
    public int Ttl { get; set; }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(TurnCredentialsDto))]
public partial class TurnCredentialsJsonContext : JsonSerializerContext;

/// <summary>
/// Implementación de <see cref="ITurnCredentialProvider"/> con credenciales estáticas <b>fusionadas</b>
/// del JSON y rutas TURN con usuario/contraseña obtenidas por REST.
/// </summary>
public sealed class RestTurnCredentialProvider : ITurnCredentialProvider, IDisposable
{
    /// <summary>
    /// Subtracted from the expiry so cached credentials are replaced 30 s before their TTL runs
    /// out; with a 60 s TTL the cache is trusted for only 30 s.
    /// </summary>
    private static readonly TimeSpan RefreshAhead = TimeSpan.FromSeconds(30);

    private readonly AppSettings _settings;
    private readonly IAuthService _auth;
    private readonly HttpClient _http;
    private TurnCredentialsDto? _cached;
    /// <summary>
    /// Meaningful only while _cached is non-null; set to the fetch time plus the clamped TTL.
    /// </summary>
    private DateTime _expiresAtUtc;
    private readonly object _lock = new();

    public RestTurnCredentialProvider(AppSettings settings, IAuthService auth)
    {
        _settings = settings;
        _auth = auth;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Drametia/{AppVersion.Current}");
    }

    public IReadOnlyList<string> GetIceServerStrings()
    {
        var list = new List<string>();

        foreach (var g in _settings.IceServers)
        {
            if (string.IsNullOrWhiteSpace(g.Url))
                continue;
            if (g.Kind.Equals("turn", StringComparison.OrdinalIgnoreCase))
            {
                // Entries without a username get no userinfo part, giving for example
                // "turn:host:3478".
                var creds = string.IsNullOrEmpty(g.Username) ? string.Empty : $"{g.Username}:{g.Credential}@";
                list.Add($"turn:{creds}{g.Url}");
            }
            else
            {
                // Any kind other than "turn" is written as STUN.
                list.Add($"stun:{g.Url}");
            }
        }

        var tc = GetOrFetchTurnCredentials();
        if (tc != null)
        {
            foreach (var raw in tc.Urls)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                list.Add(InsertCredentials(raw, tc.Username, tc.Credential));
            }
        }

        AppLogger.Info($"ICE servers configurados: {list.Count} servidor(es)");
        foreach (var server in list)
        {
            var at = server.IndexOf('@');
            // Masks the userinfo for logging: "turn:u:p@h:3478" keeps everything up to the first
            // colon and from the '@' on, giving "turn:***@h:3478".
            var safe = at > 0 ? server[..(server.IndexOf(':') + 1)] + "***" + server[at..] : server;
            var display = safe.Length > 50 ? safe[..50] + "..." : safe;
            AppLogger.Debug($"  ICE: {display}");
        }

        return list;
    }

    private TurnCredentialsDto? GetOrFetchTurnCredentials()
    {
        // The blocking HTTP call runs inside the lock, so concurrent callers wait for it, up to
        // the 10 s client timeout.
        lock (_lock)
        {
            if (_cached != null && DateTime.UtcNow < _expiresAtUtc - RefreshAhead)
                return _cached;

            var url = BuildEndpoint();
            // Without a signaling URL no request is made and whatever is cached is returned.
            if (url == null)
                return _cached;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                var bearer = _auth.Token;
                if (!string.IsNullOrEmpty(bearer))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

                using var resp = _http.Send(req, HttpCompletionOption.ResponseHeadersRead);
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    AppLogger.Warn("El servidor rechazó la sesión al pedir credenciales TURN (401/403).");
                    // Lets the auth service react to the rejected token; the older cached response
                    // is still returned.
                    _auth.ReportUnauthorized();
                    return _cached;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    AppLogger.Warn($"El servidor de signaling respondió {(int)resp.StatusCode} al pedir credenciales TURN.");
                    return _cached;
                }

                using var stream = resp.Content.ReadAsStream();
                var dto = JsonSerializer.Deserialize(stream, TurnCredentialsJsonContext.Default.TurnCredentialsDto);
                // Responses lacking URLs or a username leave the existing cache untouched.
                if (dto != null && dto.Urls.Count > 0 && !string.IsNullOrEmpty(dto.Username))
                {
                    // Example: Ttl 0 gives 3600 s, Ttl 20 gives 60 s.
                    var ttl = Math.Max(60, dto.Ttl > 0 ? dto.Ttl : 3600);
                    _cached = dto;
                    _expiresAtUtc = DateTime.UtcNow.AddSeconds(ttl);
                    AppLogger.Info($"Credenciales TURN obtenidas (ttl={ttl}s, {dto.Urls.Count} url(s)).");
                }
                else
                {
                    AppLogger.Warn("El servidor devolvió credenciales TURN incompletas.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"No se pudieron obtener credenciales TURN: {ex.Message}");
            }

            // May be null or already past expiry when no fetch has succeeded yet or the last one
            // failed.
            return _cached;
        }
    }

    /// <summary><c>…/api/turn-credentials</c>.</summary>
    private string? BuildEndpoint()
    {
        return SignalingUrl.BuildApiUrl(_settings.Signaling.Url, "/api/turn-credentials");
    }

    private static string InsertCredentials(string url, string username, string credential)
    {
        // Example: "turn:h:3478?transport=udp" with user "u" and credential "c" becomes
        // "turn:u:c@h:3478?transport=udp"; URLs with other schemes are returned unchanged.
        if (url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase))
            return "turn:" + username + ":" + credential + "@" + url.Substring("turn:".Length);
        if (url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase))
            return "turns:" + username + ":" + credential + "@" + url.Substring("turns:".Length);
        return url;
    }

    public void Dispose() => _http.Dispose();
}
