// Sustituto (stand-in) del servidor de Drametia: usuarios en un archivo JSON y auditoría en memoria.
using System.Security.Cryptography;
using System.Text.Json;

namespace Drametia.Server;

public sealed class UserRecord
{
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = "user";
    public bool Disabled { get; set; }
    public bool MustChangePassword { get; set; }
    public List<string> Permissions { get; set; } = new();
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset? LastLoginAtUtc { get; set; }
}

public sealed record AuditEntry(long Id, string Actor, string Action, string? Target, string? Ip, DateTimeOffset CreatedAtUtc);

public sealed class UserStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _lock = new();
    private readonly string _path;
    private readonly List<UserRecord> _users;
    private readonly List<AuditEntry> _audit = new();

    public UserStore(string path)
    {
        _path = path;
        if (File.Exists(path))
        {
            _users = JsonSerializer.Deserialize<List<UserRecord>>(File.ReadAllText(path), Json) ?? new();
        }
        else
        {
            // Semilla: un administrador que debe cambiar su contraseña y un usuario normal.
            _users = new()
            {
                New("admin", "admin1234", "admin", new(), mustChange: true),
                New("usuario", "usuario1234", "user", new() { "devices", "tools" }, mustChange: false),
            };
            Save();
        }
    }

    public static UserRecord New(string username, string password, string role, List<string> permissions, bool mustChange) => new()
    {
        Username = username,
        PasswordHash = Hash(password),
        Role = role,
        Permissions = permissions,
        MustChangePassword = mustChange,
        CreatedAtUtc = DateTimeOffset.UtcNow,
    };

    public T Locked<T>(Func<List<UserRecord>, T> action)
    {
        lock (_lock) return action(_users);
    }

    public UserRecord? Find(List<UserRecord> users, string username) =>
        users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public void Save()
    {
        lock (_lock) File.WriteAllText(_path, JsonSerializer.Serialize(_users, Json));
    }

    public void Audit(string actor, string action, string? target, string? ip)
    {
        lock (_lock) _audit.Add(new AuditEntry(_audit.Count + 1, actor, action, target, ip, DateTimeOffset.UtcNow));
    }

    public List<AuditEntry> RecentAudit(int limit)
    {
        lock (_lock) return _audit.AsEnumerable().Reverse().Take(Math.Clamp(limit, 1, 1000)).ToList();
    }

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        string[] parts = stored.Split('$');
        if (parts.Length != 3) return false;
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[2]));
    }
}
