namespace Drametia.ViewModels;

/// <summary>
/// Fila de la pestaña "Auditoría" del panel de administración. Representa una
/// entrada del historial de seguridad con todos los campos ya formateados para la
/// vista: la fecha llega con la zona horaria local aplicada y el código de acción
/// se traduce a una etiqueta legible en español.
/// </summary>
public sealed class AuditRow
{
    /// <summary>Identificador de la entrada en el servidor.</summary>
    public long Id { get; init; }

    /// <summary>Persona que realizó la acción: admin del panel o el propio usuario de la cuenta.</summary>
    public string Actor { get; init; } = string.Empty;

    /// <summary>Código interno de la acción (p. ej. <c>disable_user</c>), útil para depuración.</summary>
    public string Action { get; init; } = string.Empty;

    /// <summary>Etiqueta legible de la acción, lista para mostrar.</summary>
    public string ActionLabel { get; init; } = string.Empty;

    /// <summary>Usuario afectado por la acción; "-" cuando no aplica.</summary>
    public string Target { get; init; } = "-";

    /// <summary>IP de origen de la acción tal como la registró el servidor.</summary>
    public string Ip { get; init; } = "-";

    /// <summary>Fecha y hora local ya formateada (dd/MM/yyyy HH:mm:ss).</summary>
    public string DateText { get; init; } = string.Empty;

    /// <summary>
    /// Glifo Segoe MDL2 que representa la acción: ayuda a identificar de un vistazo
    /// qué ocurrió sin tener que leer la etiqueta en cada fila.
    /// </summary>
    public string ActionGlyph => Action switch
    {
        // Acceso: entrar a la cuenta
        "login" => "\uE77B",
        // Cuenta nueva que se crea
        "create_user" => "\uE8FA",
        // Acceso cortado: se le prohibió entrar
        "disable_user" => "\uE8F8",
        // Acceso restablecido
        "enable_user" => "\uE73E",
        // Permiso elevado a administrador
        "promote" => "\uE735",
        // Permiso retirado
        "demote" => "\uE74B",
        // Credenciales modificadas
        "reset_password" => "\uE192",
        "change_password" => "\uE192",
        "force_change_password" => "\uE192",
        "clear_change_password" => "\uE192",
        // Cierre definitivo de la cuenta
        "delete_user" => "\uE74D",

        _ => "\uE946",
    };

    /// <summary>
    /// La acción ha sido satisfactoria: Iniciar sesión, crear una cuenta nueva, darle acceso a una cuenta invalidada
    /// previamente, darle permisos a una cuenta, crearse una nueva contraseña o desactivar el requisito de cambiar
    /// la contraseña.
    /// </summary>
    public bool IsSuccessAction => Action is
        "login" or
        "create_user" or
        "enable_user" or
        "promote" or
        "change_password" or
        "clear_change_password";

    /// <summary>
    /// La acción va a cambiar el permiso de un usuario, va a modificar sus credenciales o podría
    /// resultar molesto para el usuario afectado: invalidar la cuenta, retirar permisos o caducar la
    /// contraseña actual.
    /// </summary>
    public bool IsWarningAction => Action is
        "disable_user" or
        "demote" or
        "reset_password" or
        "force_change_password";

    /// <summary>
    /// La acción va a eliminar una cuenta definitivamente de este servidor.
    /// </summary>
    public bool IsCriticalAction => Action == "delete_user";

    /// <summary>
    /// No es una acción de riesgo ni una acción importante - cualquier otra acción que
    /// no haya sido catalogada en capas anteriores.
    /// </summary>
    public bool IsNeutralAction => !IsSuccessAction && !IsWarningAction && !IsCriticalAction;
}
