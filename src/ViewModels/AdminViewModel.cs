/*
 * Drives the user administration panel through the user admin service. Users are loaded into Users
 * and audit entries into AuditEntries. Each mutating method sends one request. On failure it puts
 * the server's error, or a fallback text, into StatusMessage and returns false. On success it
 * writes a confirmation and then reloads the whole list through RefreshAsync, so the rows always
 * show the server's state. StatusMessage is the one state these methods share: a refresh keeps the
 * confirmation, but a failed refresh replaces it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Drametia.Services;

namespace Drametia.ViewModels;

/// <summary>
/// ViewModel del panel de administración: listado y gestión de usuarios de la cuenta.
/// Toda operación mutante llama al servidor y, si tiene éxito, refresca el listado
/// completo; el cliente solo refleja el resultado.
/// </summary>
public partial class AdminViewModel : ObservableObject
{
    /// <summary>
    /// Every server call goes through this service; each call returns a result with IsSuccess,
    /// ErrorMessage and Data.
    /// </summary>
    private readonly IUserAdminService _admin;
    /// <summary>
    /// Read only in RefreshAsync, to find which row belongs to the signed-in operator.
    /// </summary>
    private readonly IAuthService _auth;

    /// <summary>
    /// Rebuilt from scratch on every refresh, so any row the view holds is replaced after any
    /// successful operation.
    /// </summary>
    public ObservableCollection<AdminUserRow> Users { get; } = new();
    public ObservableCollection<AuditRow> AuditEntries { get; } = new();

    public AdminViewModel(IUserAdminService admin, IAuthService auth)
    {
        _admin = admin;
        _auth = auth;
    }

    /// <summary>
    /// Set only by RefreshAsync; the finally block resets it even when loading fails or throws.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Sin vaciar StatusMessage: las operaciones dejan en él su confirmación antes de refrescar.
        IsLoading = true;
        try
        {
            // On failure the current rows are kept as they are, because the early return comes
            // before Users.Clear().
            var result = await _admin.GetUsersAsync();
            if (!result.IsSuccess)
            {
                StatusMessage = result.ErrorMessage ?? "No se pudieron cargar los usuarios.";
                return;
            }

            // Read once before the loop, so every row is compared against the same name.
            var self = _auth.Username;
            Users.Clear();
            foreach (var u in result.Data!)
            {
                // Permission names and the current-user check ignore case, so "Devices" from the
                // server still sets HasDevices. The role is copied as sent, though, and
                // AdminUserRow compares it to "admin" exactly.
                Users.Add(new AdminUserRow
                {
                    Username = u.Username,
                    Role = u.Role,
                    HasDevices = u.Permissions.Contains("devices", StringComparer.OrdinalIgnoreCase),
                    HasTools = u.Permissions.Contains("tools", StringComparer.OrdinalIgnoreCase),
                    Disabled = u.Disabled,
                    MustChangePassword = u.MustChangePassword,
                    CreatedAtText = u.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                    LastLoginText = u.LastLoginAtUtc.HasValue
                        ? u.LastLoginAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                        : "Nunca",
                    IsCurrentUser = string.Equals(u.Username, self, StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Unlike RefreshAsync, this method does not touch IsLoading and does clear StatusMessage
    /// before it calls the server.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAuditAsync()
    {
        StatusMessage = string.Empty;
        // Asks the server for at most 200 entries and shows them in the order it returns them.
        var result = await _admin.GetAuditAsync(200);
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "No se pudo cargar la auditoría.";
            return;
        }

        AuditEntries.Clear();
        // An empty Target or Ip becomes "-", which matches the defaults in AuditRow.
        foreach (var e in result.Data!)
        {
            AuditEntries.Add(new AuditRow
            {
                Id = e.Id,
                Actor = e.Actor,
                Action = e.Action,
                ActionLabel = ActionLabel(e.Action),
                Target = string.IsNullOrEmpty(e.Target) ? "-" : e.Target,
                Ip = string.IsNullOrEmpty(e.Ip) ? "-" : e.Ip,
                DateText = e.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),
            });
        }
    }

    /// <summary>
    /// Codes not in the table are shown raw; for example, an action "export" gets the label
    /// "export".
    /// </summary>
    private static string ActionLabel(string action) => action switch
    {
        "login" => "Inicio de sesión",
        "create_user" => "Usuario creado",
        "disable_user" => "Usuario deshabilitado",
        "enable_user" => "Usuario habilitado",
        "promote" => "Promovido a administrador",
        "demote" => "Degradado a usuario",
        "reset_password" => "Contraseña restablecida",
        "force_change_password" => "Cambio de contraseña forzado",
        "clear_change_password" => "Cambio requerido desactivado",
        "change_password" => "Contraseña cambiada",
        "delete_user" => "Usuario eliminado",
        _ => action,
    };

    /// <summary>
    /// The username is trimmed both for the request and for the confirmation text, but the password
    /// is sent unchanged. A null permission set stays null instead of becoming an empty list.
    /// </summary>
    public async Task<bool> CreateUserAsync(string username, string password, string role, IEnumerable<string>? permissions = null)
    {
        var result = await _admin.CreateUserAsync(username.Trim(), password, role, permissions?.ToList());
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "No se pudo crear el usuario.";
            return false;
        }

        StatusMessage = $"Usuario '{username.Trim()}' creado.";
        // Awaited after StatusMessage is set, so the confirmation stays visible unless the reload
        // itself fails.
        await RefreshAsync();
        return true;
    }

    /// <summary>
    /// Guarda los permisos de la fila según sus toggles (dispositivos y herramientas).
    /// </summary>
    public async Task<bool> SetPermissionsAsync(AdminUserRow row)
    {
        // Sends the full permission list built from the toggles, not a difference. With HasDevices
        // on and HasTools off, it sends ["devices"].
        var result = await _admin.UpdateUserAsync(row.Username, new AdminUserUpdate { Permissions = row.ToPermissionList() });
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "No se pudieron guardar los permisos.";
            return false;
        }

        StatusMessage = $"Permisos de '{row.Username}' guardados.";
        await RefreshAsync();
        return true;
    }

    public async Task<bool> SetDisabledAsync(AdminUserRow row, bool disabled)
    {
        // Only Disabled is filled in this update, so this request changes that one field.
        var result = await _admin.UpdateUserAsync(row.Username, new AdminUserUpdate { Disabled = disabled });
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "Operación fallida.";
            return false;
        }

        StatusMessage = disabled ? $"'{row.Username}' deshabilitado." : $"'{row.Username}' habilitado.";
        await RefreshAsync();
        return true;
    }

    public async Task<bool> SetRoleAsync(AdminUserRow row, bool makeAdmin)
    {
        // The toggle becomes one of the two role strings that the rows understand: true gives
        // "admin" and false gives "user".
        var result = await _admin.UpdateUserAsync(row.Username, new AdminUserUpdate { Role = makeAdmin ? "admin" : "user" });
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "Operación fallida.";
            return false;
        }

        StatusMessage = makeAdmin
            ? $"'{row.Username}' promovido a administrador."
            : $"'{row.Username}' degradado a usuario.";
        await RefreshAsync();
        return true;
    }

    public async Task<bool> ResetPasswordAsync(AdminUserRow row, string password)
    {
        // The new password is passed as given, with no trimming or check on the client.
        var result = await _admin.UpdateUserAsync(row.Username, new AdminUserUpdate { Password = password });
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "Operación fallida.";
            return false;
        }

        StatusMessage = $"Contraseña de '{row.Username}' restablecida.";
        await RefreshAsync();
        return true;
    }

    public async Task<bool> ForceChangePasswordAsync(AdminUserRow row, bool force)
    {
        // With force false, the flag is cleared instead of set; the confirmation text below
        // depends on the same value.
        var result = await _admin.UpdateUserAsync(row.Username, new AdminUserUpdate { MustChangePassword = force });
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "Operación fallida.";
            return false;
        }

        StatusMessage = force
            ? $"A '{row.Username}' se le pedirá cambiar la contraseña."
            : $"Requisito de cambio de contraseña de '{row.Username}' desactivado.";
        await RefreshAsync();
        return true;
    }

    public async Task<bool> DeleteUserAsync(AdminUserRow row)
    {
        // Uses the row's Username as the key. The row object itself is discarded when the
        // following refresh rebuilds Users.
        var result = await _admin.DeleteUserAsync(row.Username);
        if (!result.IsSuccess)
        {
            StatusMessage = result.ErrorMessage ?? "Operación fallida.";
            return false;
        }

        StatusMessage = $"Usuario '{row.Username}' eliminado.";
        await RefreshAsync();
        return true;
    }
}
