namespace Drametia.Services
{
    /// <summary>
    /// Mensaje de señalización ya decodificado, listo para enrutarse por <c>TransferId</c>.
    /// </summary>
    public sealed record class SignalingEventArgs
    {
        /// <summary>Indica el tipo de señalización que envió el host (SDP o candidato ICE).</summary>
        public SignalingMessageKind Kind { get; init; }

        /// <summary>Identifica la transferencia/conexión de escritorio a la que pertenece el mensaje.</summary>
        public global::System.Guid TransferId { get; init; }

        /// <summary>Descripción de sesión SDP, presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.Sdp"/>.</summary>
        public string? Sdp { get; init; }

        /// <summary>Tipo del SDP recibido, por ejemplo <c>offer</c> o <c>answer</c>; presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.Sdp"/>.</summary>
        public string? SdpType { get; init; }

        /// <summary>Cadena del candidato ICE remoto, presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.Candidate"/>.</summary>
        public string? Candidate { get; init; }

        /// <summary>Identificador de medio al que aplica el candidato ICE remoto (para ordenarlo en el PeerConnection remoto).</summary>
        public string? CandidateMid { get; init; }

        /// <summary>Cuando no es nulo, el mensaje llegó desenvuelto <c>{ "error": "..." }</c>: el
        /// motivo con que el servidor cerró la transferencia; los demás campos no aplican.</summary>
        public string? Error { get; init; }

        ///<param name="Sdp">Descripción de sesión SDP, presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.Sdp"/>.</param>
        ///<param name="SdpType">Tipo del SDP recibido, por ejemplo <c>offer</c> o <c>answer</c>; presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.Sdp"/>.</param>
        ///<param name="Candidate">Cadena del candidato ICE remoto, presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.Candidate"/>.</param>
        ///<param name="CandidateMid">Identificador de medio al que aplica el candidato ICE remoto (para ordenarlo en el PeerConnection remoto).</param>
        ///<param name="Error">Cuando no es nulo, el mensaje llegó desenvuelto <c>{ "error": "..." }</c>: el
        ///motivo con que el servidor cerró la transferencia; los demás campos no aplican.</param>
        public SignalingEventArgs(SignalingMessageKind Kind, global::System.Guid TransferId, string? Sdp = null, string? SdpType = null, string? Candidate = null, string? CandidateMid = null, string? Error = null)
        {
            this.Kind = Kind;
            this.TransferId = TransferId;
            this.Sdp = Sdp;
            this.SdpType = SdpType;
            this.Candidate = Candidate;
            this.CandidateMid = CandidateMid;
            this.Error = Error;
        }

        public void Deconstruct(out SignalingMessageKind Kind, out global::System.Guid TransferId, out string? Sdp, out string? SdpType, out string? Candidate, out string? CandidateMid, out string? Error)
        {
            Kind = this.Kind;
            TransferId = this.TransferId;
            Sdp = this.Sdp;
            SdpType = this.SdpType;
            Candidate = this.Candidate;
            CandidateMid = this.CandidateMid;
            Error = this.Error;
        }
    }

    /// <summary>
    /// Datos para actualizar una cuenta existente; los campos omitidos no se tocan.
    /// </summary>
    public sealed class AdminUserUpdate
    {
        /// <summary>Nuevo rol (<c>admin</c> o <c>user</c>), o <c>null</c> para no cambiarlo.</summary>
        public string? Role { get; set; }

        /// <summary>Suspende (<c>true</c>) o reactiva (<c>false</c>) la cuenta, o <c>null</c> para no cambiar el estado.</summary>
        public bool? Disabled { get; set; }

        /// <summary>Fuerza (<c>true</c>) o retira (<c>false</c>) el cambio de contraseña al siguiente inicio, o <c>null</c> para no cambiarlo.</summary>
        public bool? MustChangePassword { get; set; }

        /// <summary>Nueva contraseña (mínimo 8 caracteres), o <c>null</c> para no cambiarla.</summary>
        public string? Password { get; set; }

        /// <summary>Permisos de navegación para usuarios sin permiso de administración; si no es <c>null</c>, reemplaza al conjunto anterior.</summary>
        public global::System.Collections.Generic.List<string>? Permissions { get; set; }
    }

    /// <summary>
    /// Resultado de una petición de administración sin cuerpo de respuesta relevante.
    /// </summary>
    public sealed class AdminResult
    {
        /// <summary>Indica si la operación se completó correctamente.</summary>
        public bool IsSuccess { get; }

        /// <summary>Código de estado HTTP devuelto por el servidor de signaling.</summary>
        public int StatusCode { get; }

        /// <summary>Descripción del error humana (en castellano) cuando <see cref="IsSuccess"/> es false.</summary>
        public string? ErrorMessage { get; }

        private AdminResult(bool isSuccess, int statusCode, string? errorMessage)
        {
            IsSuccess = isSuccess;
            StatusCode = statusCode;
            ErrorMessage = errorMessage;
        }

        public static AdminResult Success() => new AdminResult(true, 0, null);

        public static AdminResult Fail(int statusCode, string? errorMessage) => new AdminResult(false, statusCode, errorMessage);
    }

    /// <summary>
    /// Resultado de una petición de administración con un cuerpo de respuesta de tipo <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Tipo devuelto por el servidor en caso de éxito.</typeparam>
    public sealed class AdminResult<T> where T : class
    {
        /// <summary>Indica si la operación se completó correctamente.</summary>
        public bool IsSuccess { get; }

        /// <summary>Código de estado HTTP devuelto por el servidor de signaling.</summary>
        public int StatusCode { get; }

        /// <summary>Descripción del error humana (en castellano) cuando <see cref="IsSuccess"/> es false.</summary>
        public string? ErrorMessage { get; }

        /// <summary>Cuerpo de la respuesta cuando <see cref="IsSuccess"/> es true; <c>null</c> en caso de fallo.</summary>
        public T? Data { get; }

        private AdminResult(bool isSuccess, int statusCode, string? errorMessage, T? data)
        {
            IsSuccess = isSuccess;
            StatusCode = statusCode;
            ErrorMessage = errorMessage;
            Data = data;
        }

        public static AdminResult<T> Success(T data) => new AdminResult<T>(true, 0, null, data);

        public static AdminResult<T> Fail(int statusCode, string? errorMessage) => new AdminResult<T>(false, statusCode, errorMessage, default);
    }
}
namespace Drametia.Services.Implementation
{
    /// <summary>
    /// Gestiona la cuenta local del usuario contra el servidor de signaling: inicia sesión, guarda
    /// el token en disco y lo reutiliza para conectar al relay.
    /// </summary>
    public sealed class AuthService : IAuthService
    {
        private const int SkewMinutes = 5;

        private static readonly string TokenFile = global::System.IO.Path.Combine(global::Drametia.Infrastructure.AppPaths.AppDataDir, "auth.json");

        private readonly global::Drametia.Infrastructure.AppSettings _settings;
        private readonly global::System.Net.Http.HttpClient _http;
        private AuthTokenData? _data;

        /// <summary>
        /// Se lanza desde cualquier hilo cuando el servidor rechaza el token en uso o se cierra la
        /// sesión, y deja de haber sesión válida guardada. El código de la app sólo lo lee para
        /// devolver el control a la pantalla de inicio de sesión, marshaleando él mismo al hilo de la UI.
        /// </summary>
        public event global::System.EventHandler? SessionExpired;

        public AuthService(global::Drametia.Infrastructure.AppSettings settings)
        {
            _settings = settings;
            _http = new global::System.Net.Http.HttpClient { Timeout = global::System.TimeSpan.FromSeconds(15) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Drametia/{(global::Drametia.Infrastructure.AppVersion.Current)}");
            _data = Load();
        }

        public bool HasValidToken => _data != null && _data.ExpiresAtUtc > global::System.DateTimeOffset.UtcNow.AddMinutes(SkewMinutes);

        public string? Token => HasValidToken ? _data!.Token : null;

        public string? Username => _data?.Username;

        public bool IsAdmin => string.Equals(_data?.Role, "admin", global::System.StringComparison.OrdinalIgnoreCase);

        public bool HasPermission(string section)
        {
            if (IsAdmin)
            {
                return true;
            }
            return _data?.Permissions?.Contains(section, global::System.StringComparer.OrdinalIgnoreCase) ?? false;
        }

        public bool CanSeeDevices => HasPermission("devices");

        public bool CanSeeTools => HasPermission("tools");

        public bool MustChangePassword => _data?.MustChangePassword ?? false;

        /// <summary>
        /// Inicia sesión con el usuario y contraseña; el signaling valida ambos y devuelve el
        /// JWT y el rol de la cuenta.
        /// </summary>
        public async global::System.Threading.Tasks.Task<LoginResult> LoginAsync(string username, string password, global::System.Threading.CancellationToken ct)
        {
            string? url = global::Drametia.Infrastructure.SignalingUrl.BuildApiUrl(_settings.Signaling.Url, "/api/auth/login");
            if (url == null)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudo construir la URL de login (Signaling.Url no válida).");
                return new LoginResult(LoginFailureReason.InvalidConfig, 0);
            }

            try
            {
                string body = global::System.Text.Json.JsonSerializer.Serialize(new LoginRequest { Username = username.Trim(), Password = password }, AuthJsonContext.Default.LoginRequest);
                using var request = new global::System.Net.Http.HttpRequestMessage(global::System.Net.Http.HttpMethod.Post, url)
                {
                    Content = new global::System.Net.Http.StringContent(body, global::System.Text.Encoding.UTF8, "application/json")
                };
                using var response = await _http.SendAsync(request, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);

                if (!response.IsSuccessStatusCode)
                {
                    int status = (int)response.StatusCode;
                    global::Drametia.Infrastructure.AppLogger.Warn($"El servidor de signaling respondió {status} al intentar iniciar sesión.");
                    return status switch
                    {
                        401 => new LoginResult(LoginFailureReason.InvalidCredentials, status),
                        403 => new LoginResult(LoginFailureReason.Disabled, status),
                        429 => new LoginResult(LoginFailureReason.RateLimited, status),
                        _ => new LoginResult(LoginFailureReason.ServerError, status)
                    };
                }

                using var stream = await response.Content.ReadAsStreamAsync(ct);
                var dto = await global::System.Text.Json.JsonSerializer.DeserializeAsync(stream, AuthJsonContext.Default.LoginResponse, ct);
                if (dto == null || string.IsNullOrEmpty(dto.Token))
                {
                    global::Drametia.Infrastructure.AppLogger.Warn("El servidor devolvió una respuesta de login incompleta.");
                    return new LoginResult(LoginFailureReason.InvalidResponse, 0);
                }

                ApplySession(dto);
                global::Drametia.Infrastructure.AppLogger.Info($"Sesión iniciada como {dto.Username} (rol={dto.Role}).");
                return LoginResult.Success;
            }
            catch (global::System.Exception ex) when (!ct.IsCancellationRequested)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudo iniciar sesión: " + ex.Message);
                return new LoginResult(LoginFailureReason.ServerUnavailable, 0);
            }
        }

        /// <summary>
        /// Cambia la contraseña del usuario con su token actual y renueva la sesión con un nuevo JWT.
        /// </summary>
        public async global::System.Threading.Tasks.Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, global::System.Threading.CancellationToken ct)
        {
            string? url = global::Drametia.Infrastructure.SignalingUrl.BuildApiUrl(_settings.Signaling.Url, "/api/auth/change-password");
            if (url == null)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudo construir la URL de cambio de contraseña.");
                return new LoginResult(LoginFailureReason.InvalidConfig, 0);
            }

            try
            {
                string body = global::System.Text.Json.JsonSerializer.Serialize(new ChangePasswordRequest { CurrentPassword = currentPassword, NewPassword = newPassword }, AuthJsonContext.Default.ChangePasswordRequest);
                using var request = new global::System.Net.Http.HttpRequestMessage(global::System.Net.Http.HttpMethod.Post, url)
                {
                    Content = new global::System.Net.Http.StringContent(body, global::System.Text.Encoding.UTF8, "application/json")
                };
                string? token = Token;
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new global::System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                using var response = await _http.SendAsync(request, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
                int status = (int)response.StatusCode;
                if (status == 401)
                {
                    global::Drametia.Infrastructure.AppLogger.Warn("La sesión fue rechazada al cambiar la contraseña.");
                    ReportUnauthorized();
                    return new LoginResult(LoginFailureReason.InvalidCredentials, status);
                }
                if (!response.IsSuccessStatusCode)
                {
                    return status == 429
                        ? new LoginResult(LoginFailureReason.RateLimited, status)
                        : new LoginResult(LoginFailureReason.ServerError, status);
                }

                using var stream = await response.Content.ReadAsStreamAsync(ct);
                var dto = await global::System.Text.Json.JsonSerializer.DeserializeAsync(stream, AuthJsonContext.Default.LoginResponse, ct);
                if (dto == null || string.IsNullOrEmpty(dto.Token))
                {
                    return new LoginResult(LoginFailureReason.InvalidResponse, 0);
                }

                ApplySession(dto);
                global::Drametia.Infrastructure.AppLogger.Info("Contraseña cambiada y sesión renovada.");
                return LoginResult.Success;
            }
            catch (global::System.Exception ex) when (!ct.IsCancellationRequested)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudo cambiar la contraseña: " + ex.Message);
                return new LoginResult(LoginFailureReason.ServerUnavailable, 0);
            }
        }

        private void ApplySession(LoginResponse dto)
        {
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
            Save();
        }

        private static global::System.Collections.Generic.List<string> ReadPermissionClaims(string jwt)
        {
            try
            {
                string[] parts = jwt.Split('.');
                if (parts.Length < 2)
                {
                    return new global::System.Collections.Generic.List<string>();
                }

                using var document = global::System.Text.Json.JsonDocument.Parse(Base64UrlDecode(parts[1]));
                if (document.RootElement.TryGetProperty("perm", out var perm))
                {
                    if (perm.ValueKind == global::System.Text.Json.JsonValueKind.Array)
                    {
                        return perm.EnumerateArray()
                            .Where(x => x.ValueKind == global::System.Text.Json.JsonValueKind.String)
                            .Select(x => x.GetString())
                            .Where(s => !string.IsNullOrEmpty(s))
                            .Select(s => s!)
                            .ToList();
                    }
                    if (perm.ValueKind == global::System.Text.Json.JsonValueKind.String)
                    {
                        string? single = perm.GetString();
                        return !string.IsNullOrEmpty(single)
                            ? new global::System.Collections.Generic.List<string> { single }
                            : new global::System.Collections.Generic.List<string>();
                    }
                }
            }
            catch (global::System.Exception ex)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudieron leer los permisos del token: " + ex.Message);
            }
            return new global::System.Collections.Generic.List<string>();
        }

        private static byte[] Base64UrlDecode(string input)
        {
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
            return global::System.Convert.FromBase64String(s);
        }

        public void SignOut()
        {
            if (_data == null)
            {
                return;
            }
            _data = null;
            TryDelete(TokenFile);
            global::Drametia.Infrastructure.AppLogger.Info("Sesión cerrada.");
            SessionExpired?.Invoke(this, global::System.EventArgs.Empty);
        }

        public void ReportUnauthorized()
        {
            if (_data == null)
            {
                return;
            }
            _data = null;
            TryDelete(TokenFile);
            global::Drametia.Infrastructure.AppLogger.Warn("La sesión fue rechazada por el servidor (401).");
            SessionExpired?.Invoke(this, global::System.EventArgs.Empty);
        }

        private static AuthTokenData? Load()
        {
            try
            {
                if (!global::System.IO.File.Exists(TokenFile))
                {
                    return null;
                }
                return global::System.Text.Json.JsonSerializer.Deserialize(global::System.IO.File.ReadAllText(TokenFile), AuthJsonContext.Default.AuthTokenData);
            }
            catch (global::System.Exception ex)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudo leer el token guardado: " + ex.Message);
                return null;
            }
        }

        private void Save()
        {
            try
            {
                string? dir = global::System.IO.Path.GetDirectoryName(TokenFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    global::System.IO.Directory.CreateDirectory(dir);
                }
                string tmp = TokenFile + ".tmp";
                string json = global::System.Text.Json.JsonSerializer.Serialize(_data!, AuthJsonContext.Default.AuthTokenData);
                global::System.IO.File.WriteAllText(tmp, json);
                global::System.IO.File.Move(tmp, TokenFile, true);
            }
            catch (global::System.Exception ex)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudo guardar el token: " + ex.Message);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (global::System.IO.File.Exists(path))
                {
                    global::System.IO.File.Delete(path);
                }
            }
            catch (global::System.Exception ex)
            {
                global::Drametia.Infrastructure.AppLogger.Warn("No se pudo eliminar " + path + ": " + ex.Message);
            }
        }
    }
}
