using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Drametia.Services;

/// <summary>User administration for admins (backend /api/admin/users, /audit).</summary>
public interface IUserAdminService
{
    /// <summary>Lists all users, or the failure reason.</summary>
    Task<AdminResult<List<AdminUserDto>>> GetUsersAsync(CancellationToken ct = default);

    /// <summary>Creates a user with a one-time password.</summary>
    Task<AdminResult> CreateUserAsync(string username, string password, string role, List<string>? permissions = null, CancellationToken ct = default);

    /// <summary>Updates any combination of password, role, enabled and permissions.</summary>
    Task<AdminResult> UpdateUserAsync(string username, AdminUserUpdate update, CancellationToken ct = default);

    /// <summary>Deletes a user.</summary>
    Task<AdminResult> DeleteUserAsync(string username, CancellationToken ct = default);

    /// <summary>Loads the newest audit entries.</summary>
    Task<AdminResult<List<AuditEntryDto>>> GetAuditAsync(int limit, CancellationToken ct = default);
}
