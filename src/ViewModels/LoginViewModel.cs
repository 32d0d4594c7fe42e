/*
 * Holds the login form's state: the user's input, one async submit that calls the auth service,
 * and a Spanish error message built from the failure reason. IsBusy and CanSubmit are set before
 * the call and reset in a finally block, so the form becomes usable again even if the login call
 * throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Drametia.Services;

namespace Drametia.ViewModels;

/// <summary>
/// Form-state for the login screen. Holds no navigation logic: the outcome of
/// <see cref="SubmitAsync"/> is returned to the caller, which decides what happens next.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _auth;

    public LoginViewModel(IAuthService auth, IServerStatusService status)
    {
        _auth = auth;
        ServerStatus = new ServerStatusViewModel(status);
    }

    [ObservableProperty]
    public partial string Username { get; set; } = string.Empty;

    /// <summary>
    /// Password is a plain property, not observable, so setting it from code raises no change
    /// notification.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ErrorMessage { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool CanSubmit { get; set; } = true;

    public ServerStatusViewModel ServerStatus { get; }

    private static string Describe(LoginResult result)
    {
        // A result with no Failure reason, such as a success, maps to an empty message.
        if (result.Failure is not { } reason) return string.Empty;

        // ServerError puts result.StatusCode into the text, and any reason not listed gets the
        // generic message.
        return reason switch
        {
            LoginFailureReason.InvalidCredentials => "Usuario o contraseña incorrectos. Verifica tus datos e inténtalo de nuevo.",
            LoginFailureReason.Disabled => "Tu cuenta está deshabilitada. Contacta con un administrador.",
            LoginFailureReason.RateLimited => "Demasiados intentos fallidos. Espera un minuto e inténtalo de nuevo.",
            LoginFailureReason.ServerError => $"El servidor respondió con un error (HTTP {result.StatusCode}). " +
                                              "Puede que aún no esté actualizado para aceptar el inicio de sesión.",
            LoginFailureReason.ServerUnavailable => "No se pudo contactar con el servidor. Revisa el indicador de estado y tu conexión.",
            LoginFailureReason.InvalidConfig => "La URL del servidor de signaling no está configurada correctamente.",
            LoginFailureReason.InvalidResponse => "El servidor respondió de forma inesperada. Inténtalo de nuevo.",
            _ => "No se pudo iniciar sesión.",
        };
    }

    public async Task<bool> SubmitAsync()
    {
        IsBusy = true;
        CanSubmit = false;
        // Clearing the previous error first keeps a stale message from showing while the new
        // attempt runs.
        ErrorMessage = string.Empty;

        try
        {
            // Only the username is trimmed, and the password is sent as typed.
            // CancellationToken.None means this attempt can't be cancelled from here.
            var result = await _auth.LoginAsync(Username.Trim(), Password, CancellationToken.None);
            if (!result.IsSuccess) ErrorMessage = Describe(result);
            return result.IsSuccess;
        }
        finally
        {
            // An exception from LoginAsync still reaches the caller, but the flags are reset
            // first.
            IsBusy = false;
            CanSubmit = true;
        }
    }
}
