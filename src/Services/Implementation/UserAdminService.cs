/*
 * Sends authenticated requests to the signaling server's admin endpoints to list, create, update
 * and delete users and to read the audit log. Each public method hands off to SendCoreAsync, which
 * builds the URL from settings, attaches the bearer token, serializes the body through the
 * generated JSON context and reduces every outcome to a status code, an error message and a
 * response body. Status 0 marks failures with no usable HTTP answer, and 401 also notifies the
 * auth service. The public methods then wrap that tuple in AdminResult, and only status 200 counts
 * as success.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Drametia.Infrastructure;

namespace Drametia.Services.Implementation;

/// <summary>
/// Implementación de <see cref="IUserAdminService"/> contra los endpoints de administración
/// del servidor (<c>/api/admin/*</c>).
/// </summary>
public sealed class UserAdminService : IUserAdminService
{
    private readonly AppSettings _settings;
    private readonly IAuthService _auth;
    private readonly HttpClient _http;

    public UserAdminService(AppSettings settings, IAuthService auth)
    {
        _settings = settings;
        _auth = auth;

        // Timeout global de 15 s por petición.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Drametia/{AppVersion.Current}");
    }

    // ── API pública ─────────────────────────────────────────────────────────

    public async Task<AdminResult<List<AdminUserDto>>> GetUsersAsync(CancellationToken ct)
    {
        (int status, string? error, string? body) = await SendCoreAsync(HttpMethod.Get, "/api/admin/users", null, ct).ConfigureAwait(false);
        // Any status other than 200, even another 2xx, becomes a failure carrying the server's
        // message, or null if its error body had none.
        if (status != 200)
            return AdminResult<List<AdminUserDto>>.Fail(status, error);

        // Deserialize yields null for an empty body, invalid JSON or a literal null, and the
        // status 0 separates that case from an HTTP error.
        List<AdminUserDto>? users = Deserialize(body, AdminJsonContext.Default.ListAdminUserDto);
        return users is null
            ? AdminResult<List<AdminUserDto>>.Fail(0, "El servidor devolvió una lista de usuarios inesperada.")
            : AdminResult<List<AdminUserDto>>.Success(users);
    }

    public async Task<AdminResult> CreateUserAsync(
        string username, string password, string role, List<string> permissions,
        CancellationToken ct)
    {
        var dto = new AdminCreateUserDto
        {
            Username = username,
            Password = password,
            Role = role,
            Permissions = permissions
        };

        (int status, string? error, _) = await SendCoreAsync(HttpMethod.Post, "/api/admin/users", dto, ct).ConfigureAwait(false);
        return status == 200 ? AdminResult.Success() : AdminResult.Fail(status, error);
    }

    /// <summary>
    /// The username is percent-escaped, so "ana maria" becomes "ana%20maria" and a "/" in it cannot
    /// add a path segment.
    /// </summary>
    public async Task<AdminResult> UpdateUserAsync(string username, AdminUserUpdate update, CancellationToken ct)
    {
        (int status, string? error, _) = await SendCoreAsync(
            HttpMethod.Patch, "/api/admin/users/" + Uri.EscapeDataString(username), update, ct)
            .ConfigureAwait(false);
        return status == 200 ? AdminResult.Success() : AdminResult.Fail(status, error);
    }

    public async Task<AdminResult> DeleteUserAsync(string username, CancellationToken ct)
    {
        (int status, string? error, _) = await SendCoreAsync(
            HttpMethod.Delete, "/api/admin/users/" + Uri.EscapeDataString(username), null, ct)
            .ConfigureAwait(false);
        return status == 200 ? AdminResult.Success() : AdminResult.Fail(status, error);
    }

    /// <summary>
    /// limit goes into the query string as given: 50 produces /api/admin/audit?limit=50. No range
    /// check is made here.
    /// </summary>
    public async Task<AdminResult<List<AuditEntryDto>>> GetAuditAsync(int limit, CancellationToken ct)
    {
        (int status, string? error, string? body) = await SendCoreAsync(
            HttpMethod.Get, $"/api/admin/audit?limit={limit}", null, ct)
            .ConfigureAwait(false);
        if (status != 200)
            return AdminResult<List<AuditEntryDto>>.Fail(status, error);

        List<AuditEntryDto>? entries = Deserialize(body, AdminJsonContext.Default.ListAuditEntryDto);
        return entries is null
            ? AdminResult<List<AuditEntryDto>>.Fail(0, "El servidor devolvió un registro de auditoría inesperado.")
            : AdminResult<List<AuditEntryDto>>.Success(entries);
    }

    // ── Núcleo HTTP ──────────────────────────────────────────────────────────

    private async Task<(int statusCode, string? errorMessage, string? body)> SendCoreAsync(
        HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Without a buildable URL no request is sent, and status 0 is returned.
        string? url = SignalingUrl.BuildApiUrl(_settings.Signaling.Url, path);
        if (url is null)
        {
            AppLogger.Warn("No se pudo construir la URL de administración.");
            return (0, "La URL del servidor de signaling no está configurada correctamente.", null);
        }

        // A missing token skips the request and calls ReportUnauthorized, just as a server 401
        // does, so callers handle an expired session through one path.
        string? token = _auth.Token;
        if (string.IsNullOrEmpty(token))
        {
            _auth.ReportUnauthorized();
            return (401, "Sesión no válida. Vuelve a iniciar sesión.", null);
        }

        try
        {
            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            if (body is not null)
            {
                // Only the two DTO types can be sent as bodies. Any other type throws here, and
                // unless ct is cancelled the catch below turns that into status 0 with the
                // connection message.
                string json = body switch
                {
                    AdminCreateUserDto c => JsonSerializer.Serialize(c, AdminJsonContext.Default.AdminCreateUserDto),
                    AdminUserUpdate u => JsonSerializer.Serialize(u, AdminJsonContext.Default.AdminUserUpdate),
                    _ => throw new InvalidOperationException("Tipo no serializable: " + body.GetType().Name)
                };
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                                                          .ConfigureAwait(false);

            int code = (int)response.StatusCode;
            // On 401 the body is not read, and the auth service is told the session is no longer
            // valid.
            if (code == 401)
            {
                _auth.ReportUnauthorized();
                return (401, "Sesión no válida. Vuelve a iniciar sesión.", null);
            }

            string responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return (code, null, responseBody);

            // Error bodies are expected as {"error":"…"}. If the body is empty or not JSON, the
            // caller gets the status code with a null message.
            ApiErrorDto? error = Deserialize(responseBody, AdminJsonContext.Default.ApiErrorDto);
            return (code, error?.Error, null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate. When the 15 s client
            // timeout fires, ct is not cancelled, so the resulting TaskCanceledException lands
            // here as status 0.
            AppLogger.Warn("Error de red al llamar a " + path + ": " + ex.Message);
            return (0, "No se pudo contactar con el servidor. Revisa tu conexión.", null);
        }
    }

    private static T? Deserialize<T>(string? json, JsonTypeInfo<T> typeInfo)
    {
        // Blank input returns default silently, while parse failures are logged and also return
        // default, so callers see both as the same null.
        if (string.IsNullOrWhiteSpace(json))
            return default;
        try
        {
            return JsonSerializer.Deserialize(json, typeInfo);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("No se pudo interpretar la respuesta del servidor: " + ex.Message);
            return default;
        }
    }
}

/// <summary>DTO de la petición de creación de usuario.</summary>
public sealed class AdminCreateUserDto
{
    /// <summary>
    /// Username and Password default to empty strings so they are never serialized as null. Role
    /// and Permissions may stay null.
    /// </summary>
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Role { get; set; }
    public List<string>? Permissions { get; set; }
}

/// <summary>Cuerpo de error devuelto por el servidor: <c>{"error":"…"}</c>.</summary>
public sealed class ApiErrorDto
{
    /// <summary>
    /// Defaults to empty when the error body lacks the property.
    /// </summary>
    public string Error { get; set; } = string.Empty;
}
