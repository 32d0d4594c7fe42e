/*
 * Plain data shapes for the authentication exchange: the two request bodies sent to the server,
 * the response returned after a successful login or password change, and the session record saved
 * to disk. String properties start non-empty or empty rather than null, so a field missing from
 * JSON leaves a usable default.
 */
namespace Drametia.Services.Implementation;

/// <summary>Cuerpo de <c>POST /api/auth/login</c>.</summary>
public sealed class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>Cuerpo de <c>POST /api/auth/change-password</c>.</summary>
public sealed class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>Respuesta del servidor a un login o cambio de contraseña correcto.</summary>
public sealed class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// Falls back to "user" when the response omits the role.
    /// </summary>
    public string Role { get; set; } = "user";
    public List<string> Permissions { get; set; } = new();
    public bool MustChangePassword { get; set; }
}

/// <summary>Sesión guardada en disco (auth.json).</summary>
public sealed class AuthTokenData
{
    public string Token { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string Role { get; set; } = "user";
    /// <summary>
    /// Unlike LoginResponse.Permissions, this list may be null, so code reading a saved session
    /// must handle a missing permission set.
    /// </summary>
    public List<string>? Permissions { get; set; }
    public bool MustChangePassword { get; set; }
}
