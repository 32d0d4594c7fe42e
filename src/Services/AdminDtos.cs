namespace Drametia.Services;

/// <summary>Usuario tal como lo lista <c>GET /api/admin/users</c>.</summary>
public sealed class AdminUserDto
{
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = "user";
    public List<string> Permissions { get; set; } = new();
    public bool Disabled { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset? LastLoginAtUtc { get; set; }
}

/// <summary>Entrada del registro de auditoría (<c>GET /api/admin/audit</c>).</summary>
public sealed class AuditEntryDto
{
    public long Id { get; set; }
    public string Actor { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Target { get; set; }
    public string? Ip { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
}
