/*
 * Keeps one signed-in session for the app against the signaling server's auth API. Login and
 * password change send JSON POSTs, and on a reply carrying a token, ApplySession replaces the
 * in-memory record and writes it to a JSON file in the app data folder. The constructor reloads
 * that file, so a session survives restarts until its expiry, minus a five-minute margin, passes.
 * Permission checks read the record, falling back to the token payload's claims when the server
 * sent no list. SignOut and ReportUnauthorized clear both the record and the file and raise
 * SessionExpired, and they do nothing when no session exists.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Drametia.Infrastructure;

namespace Drametia.Services.Implementation;

/// <summary>
/// Gestiona la cuenta local del usuario contra el servidor de signaling: inicia sesión, guarda
/// el token en disco y lo reutiliza para conectar al relay.
/// </summary>
public sealed class AuthService : IAuthService
{
    /// <summary>
    /// Margin applied against the expiry, so a token about to lapse is already treated as invalid
    /// and is not handed out just before the server would reject it.
    /// </summary>
    private const int SkewMinutes = 5;

    /// <summary>
    /// Fixed location of the persisted session; Save writes a sibling ".tmp" file first and then
    /// moves it here.
    /// </summary>
    private static readonly string TokenFile = Path.Combine(AppPaths.AppDataDir, "auth.json");

    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    /// <summary>
    /// Current session, or null when signed out; ApplySession replaces it as a whole object and
    /// never edits it in place.
    /// </summary>
    private AuthTokenData? _data;

    /// <summary>
    /// Se lanza desde cualquier hilo cuando el servidor rechaza el token en uso o se cierra la
    /// sesión, y deja de haber sesión válida guardada. El código de la app sólo lo lee para
    /// devolver el control a la pantalla de inicio de sesión, marshaleando él mismo al hilo de la UI.
    /// </summary>
    public event EventHandler? SessionExpired;

    public AuthService(AppSettings settings)
    {
        _settings = settings;
        // One client serves every request of this instance; a request running past 15 seconds
        // throws, and the catch filters below turn that into ServerUnavailable, since the caller's
        // token was not cancelled.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Drametia/{AppVersion.Current}");
        // Loads whatever was saved, even if it has expired; HasValidToken decides later whether it
        // is usable.
        _data = Load();
    }

    /// <summary>
    /// Example: expiry 10:03 UTC and now 10:00 UTC gives 10:03 &gt; 10:05, which is false, so the
    /// session counts as invalid.
    /// </summary>
    public bool HasValidToken => _data != null && _data.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(SkewMinutes);

    /// <summary>
    /// Yields null instead of an expired token, while Username, role and permissions below still
    /// read the record without any expiry check.
    /// </summary>
    public string? Token => HasValidToken ? _data!.Token : null;

    public string? Username => _data?.Username;

    /// <summary>
    /// Role comparison ignores case; with no session the null role makes this false.
    /// </summary>
    public bool IsAdmin => string.Equals(_data?.Role, "admin", StringComparison.OrdinalIgnoreCase);

    public bool HasPermission(string section)
    {
        // An admin passes every section check without consulting the permission list.
        if (IsAdmin)
        {
            return true;
        }
        // Section names match case-insensitively; a missing session or a null list gives false.
        return _data?.Permissions?.Contains(section, StringComparer.OrdinalIgnoreCase) ?? false;
    }

    public bool CanSeeDevices => HasPermission("devices");

    public bool CanSeeTools => HasPermission("tools");

    public bool MustChangePassword => _data?.MustChangePassword ?? false;

    /// <summary>
    /// Inicia sesión con el usuario y contraseña; el signaling valida ambos y devuelve el
    /// JWT y el rol de la cuenta.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct)
    {
        // Null means the configured signaling address could not be turned into an API URL, so no
        // request is sent and InvalidConfig is returned with status 0.
        string? url = SignalingUrl.BuildApiUrl(_settings.Signaling.Url, "/api/auth/login");
        if (url == null)
        {
            AppLogger.Warn("No se pudo construir la URL de login (Signaling.Url no válida).");
            return new LoginResult(LoginFailureReason.InvalidConfig, 0);
        }

        // The catch filter lets cancellation by the caller's token propagate; any other exception,
        // including a timeout or malformed JSON, becomes ServerUnavailable.
        try
        {
            // Only the user name is trimmed; the password is sent exactly as typed.
            string body = JsonSerializer.Serialize(new LoginRequest { Username = username.Trim(), Password = password }, AuthJsonContext.Default.LoginRequest);
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            // ResponseHeadersRead lets the status be checked before the body is read, and the body
            // is then streamed straight into the deserializer.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

            if (!response.IsSuccessStatusCode)
            {
                int status = (int)response.StatusCode;
                AppLogger.Warn($"El servidor de signaling respondió {status} al intentar iniciar sesión.");
                // Example: 403 maps to Disabled, while any other failure such as 500 maps to
                // ServerError; the raw status is kept in the result.
                return status switch
                {
                    401 => new LoginResult(LoginFailureReason.InvalidCredentials, status),
                    403 => new LoginResult(LoginFailureReason.Disabled, status),
                    429 => new LoginResult(LoginFailureReason.RateLimited, status),
                    _ => new LoginResult(LoginFailureReason.ServerError, status)
                };
            }

            using var stream = await response.Content.ReadAsStreamAsync(ct);
            var dto = await JsonSerializer.DeserializeAsync(stream, AuthJsonContext.Default.LoginResponse, ct);
            // A success status without a token is not accepted, and the previous session stays
            // untouched.
            if (dto == null || string.IsNullOrEmpty(dto.Token))
            {
                AppLogger.Warn("El servidor devolvió una respuesta de login incompleta.");
                return new LoginResult(LoginFailureReason.InvalidResponse, 0);
            }

            ApplySession(dto);
            AppLogger.Info($"Sesión iniciada como {dto.Username} (rol={dto.Role}).");
            return LoginResult.Success;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLogger.Warn("No se pudo iniciar sesión: " + ex.Message);
            return new LoginResult(LoginFailureReason.ServerUnavailable, 0);
        }
    }

    /// <summary>
    /// Cambia la contraseña del usuario con su token actual y renueva la sesión con un nuevo JWT.
    /// </summary>
    public async Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct)
    {
        string? url = SignalingUrl.BuildApiUrl(_settings.Signaling.Url, "/api/auth/change-password");
        if (url == null)
        {
            AppLogger.Warn("No se pudo construir la URL de cambio de contraseña.");
            return new LoginResult(LoginFailureReason.InvalidConfig, 0);
        }

        try
        {
            string body = JsonSerializer.Serialize(new ChangePasswordRequest { CurrentPassword = currentPassword, NewPassword = newPassword }, AuthJsonContext.Default.ChangePasswordRequest);
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            // Token returns only a non-expired token, so an expired or absent session sends the
            // request without an Authorization header.
            string? token = Token;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            int status = (int)response.StatusCode;
            // 401 is checked before the generic success test because it also ends the local
            // session through ReportUnauthorized, which raises SessionExpired.
            if (status == 401)
            {
                AppLogger.Warn("La sesión fue rechazada al cambiar la contraseña.");
                ReportUnauthorized();
                return new LoginResult(LoginFailureReason.InvalidCredentials, status);
            }
            if (!response.IsSuccessStatusCode)
            {
                // Unlike login, a 403 here falls through to ServerError.
                return status == 429
                    ? new LoginResult(LoginFailureReason.RateLimited, status)
                    : new LoginResult(LoginFailureReason.ServerError, status);
            }

            using var stream = await response.Content.ReadAsStreamAsync(ct);
            var dto = await JsonSerializer.DeserializeAsync(stream, AuthJsonContext.Default.LoginResponse, ct);
            if (dto == null || string.IsNullOrEmpty(dto.Token))
            {
                return new LoginResult(LoginFailureReason.InvalidResponse, 0);
            }

            ApplySession(dto);
            AppLogger.Info("Contraseña cambiada y sesión renovada.");
            return LoginResult.Success;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLogger.Warn("No se pudo cambiar la contraseña: " + ex.Message);
            return new LoginResult(LoginFailureReason.ServerUnavailable, 0);
        }
    }

    private void ApplySession(LoginResponse dto)
    {
        // A non-empty server list wins; otherwise the permissions come from the token payload.
        var permissions = dto.Permissions.Count > 0 ? dto.Permissions : ReadPermissionClaims(dto.Token);
        _data = new AuthTokenData
        {
            Token = dto.Token,
            Username = dto.Username,
            ExpiresAtUtc = dto.ExpiresAtUtc,
            Role = dto.Role,
            Permissions = permissions,
            MustChangePassword = dto.MustChangePassword
        };
        // Runs after _data is already replaced, and a failed write is only logged, so the memory
        // and the disk can disagree afterwards.
        Save();
    }

    private static List<string> ReadPermissionClaims(string jwt)
    {
        try
        {
            // The payload is the second dot-separated part; fewer than two parts yields no
            // permissions.
            string[] parts = jwt.Split('.');
            if (parts.Length < 2)
            {
                return new List<string>();
            }

            using var document = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            // "perm" may be an array, keeping only non-empty strings, or a single string; any
            // other shape, a missing claim or a parse failure yields an empty list.
            if (document.RootElement.TryGetProperty("perm", out var perm))
            {
                if (perm.ValueKind == JsonValueKind.Array)
                {
                    return perm.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString())
                        .Where(s => !string.IsNullOrEmpty(s))
                        .Select(s => s!)
                        .ToList();
                }
                if (perm.ValueKind == JsonValueKind.String)
                {
                    string? single = perm.GetString();
                    return !string.IsNullOrEmpty(single)
                        ? new List<string> { single }
                        : new List<string>();
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("No se pudieron leer los permisos del token: " + ex.Message);
        }
        return new List<string>();
    }

    private static byte[] Base64UrlDecode(string input)
    {
        // Converts base64url to the standard alphabet and restores padding: a 10-character input
        // has remainder 2 and gets "==", reaching 12. Remainder 1 gets nothing, so
        // FromBase64String throws and the caller's catch handles it.
        string s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }
        return Convert.FromBase64String(s);
    }

    public void SignOut()
    {
        // The guard makes repeated calls harmless and keeps SessionExpired from firing twice.
        if (_data == null)
        {
            return;
        }
        _data = null;
        TryDelete(TokenFile);
        AppLogger.Info("Sesión cerrada.");
        // Raised synchronously on the calling thread, after the file has been removed.
        SessionExpired?.Invoke(this, EventArgs.Empty);
    }

    public void ReportUnauthorized()
    {
        if (_data == null)
        {
            return;
        }
        // Same teardown as SignOut, differing only in the log message.
        _data = null;
        TryDelete(TokenFile);
        AppLogger.Warn("La sesión fue rechazada por el servidor (401).");
        SessionExpired?.Invoke(this, EventArgs.Empty);
    }

    private static AuthTokenData? Load()
    {
        try
        {
            if (!File.Exists(TokenFile))
            {
                return null;
            }
            // A corrupt file ends in the catch, and JSON content of null deserializes to null;
            // both leave the app signed out.
            return JsonSerializer.Deserialize(File.ReadAllText(TokenFile), AuthJsonContext.Default.AuthTokenData);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("No se pudo leer el token guardado: " + ex.Message);
            return null;
        }
    }

    private void Save()
    {
        try
        {
            string? dir = Path.GetDirectoryName(TokenFile);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Writing to a temporary file and then moving it over the target with overwrite means
            // auth.json is only replaced by a completely written file.
            string tmp = TokenFile + ".tmp";
            string json = JsonSerializer.Serialize(_data!, AuthJsonContext.Default.AuthTokenData);
            File.WriteAllText(tmp, json);
            File.Move(tmp, TokenFile, true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("No se pudo guardar el token: " + ex.Message);
        }
    }

    /// <summary>
    /// Errors are logged and swallowed, so sign-out still clears memory and raises the event even
    /// if the file remains.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("No se pudo eliminar " + path + ": " + ex.Message);
        }
    }
}
