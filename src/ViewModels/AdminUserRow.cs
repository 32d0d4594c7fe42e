using CommunityToolkit.Mvvm.ComponentModel;

namespace Drametia.ViewModels;

/// <summary>
/// Fila de la tabla de usuarios del panel de administración. Mantiene el snapshot
/// del último listado junto con el estado de edición por fila: el usuario cambia
/// los toggles en-línea y el botón "Guardar" aplica los cambios en una sola
/// llamada al servidor.
/// - <see cref="Role"/>: "admin" | "user".
/// - <see cref="HasDevices"/>: la lista de permisos incluye "devices".
/// - <see cref="HasTools"/>: la lista de permisos incluye "tools".
/// </summary>
public partial class AdminUserRow : ObservableObject
{
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _role = "user";
    [ObservableProperty] private bool _hasDevices;
    [ObservableProperty] private bool _hasTools;
    [ObservableProperty] private bool _disabled;
    [ObservableProperty] private bool _mustChangePassword;
    [ObservableProperty] private string _createdAtText = string.Empty;
    [ObservableProperty] private string _lastLoginText = "Nunca";

    /// <summary>
    /// True cuando esta fila es la del propio admin — deshabilita los botones para
    /// que el operador no se cierre accesos a sí mismo.
    /// </summary>
    public bool IsCurrentUser { get; init; }

    /// <summary>
    /// IsCurrentUser is init-only, so this value never changes after construction and needs no
    /// change notification.
    /// </summary>
    public bool CanModify => !IsCurrentUser;

    /// <summary>
    /// Etiqueta visible de la columna Rol. Solo distingue admin vs user — el campo
    /// <see cref="Role"/> sigue siendo la fuente de verdad para la lógica de escritura.
    /// </summary>
    public string RoleLabel => Role == "admin"
        ? "Administrador"
        : "Usuario";

    public string StateLabel => Disabled ? "Deshabilitado" : "Activo";

    public string MustChangeLabel => MustChangePassword ? "Sí" : "No";

    /// <summary>True si la fila NO es admin (y por lo tanto los toggles de permisos
    /// deben interactuarse).</summary>
    public bool IsNotAdminRole => Role != "admin";

    /// <summary>
    /// Lista de permisos resultante con los toggles de esta fila.
    /// </summary>
    public List<string> ToPermissionList()
    {
        // The result is empty when both toggles are off, and "devices" always comes before
        // "tools".
        var perms = new List<string>(capacity: 2);
        if (HasDevices) perms.Add("devices");
        if (HasTools) perms.Add("tools");
        return perms;
    }

    /// <summary>
    /// RoleLabel and IsNotAdminRole are computed from Role, so nothing else notifies the view for
    /// them; without these calls the role column and the permission toggles stay stale after an
    /// edit.
    /// </summary>
    partial void OnRoleChanged(string value)
    {
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(IsNotAdminRole));
    }

    /// <summary>
    /// StateLabel is computed from Disabled and must be re-raised here, just as MustChangeLabel is
    /// below.
    /// </summary>
    partial void OnDisabledChanged(bool value) => OnPropertyChanged(nameof(StateLabel));

    partial void OnMustChangePasswordChanged(bool value) => OnPropertyChanged(nameof(MustChangeLabel));
}
