// Sustituto (stand-in) del servidor de Drametia: API REST (sesión, administración, versión, TURN, salud)
// y el hub SignalR de transferencias y presencia. Escucha solo en loopback.
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Drametia.Server;

public sealed record LoginBody(string? Username, string? Password);
public sealed record ChangePasswordBody(string? CurrentPassword, string? NewPassword);
public sealed record CreateUserBody(string? Username, string? Password, string? Role, List<string>? Permissions);
public sealed record UpdateUserBody(string? Role, bool? Disabled, bool? MustChangePassword, string? Password, List<string>? Permissions);

public static class ServerApp
{
    public const string HubPath = "/signaling";
    private const int MinPasswordLength = 8;
    private const int MaxFailedLogins = 5;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        var config = builder.Configuration;
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["Jwt:Key"] ?? "drametia-stand-in-clave-de-firma-local-0123456789"));
        var usersFile = Path.GetFullPath(config["UsersFile"] ?? "users.json", builder.Environment.ContentRootPath);
        var store = new UserStore(usersFile);
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton<HubState>();
        builder.Services.AddSignalR();
        builder.Services.AddAuthorization();
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
        {
            o.MapInboundClaims = false;
            o.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = key,
                NameClaimType = "name",
                RoleClaimType = "role",
                ClockSkew = TimeSpan.Zero,
            };
            o.Events = new JwtBearerEvents
            {
                // El cliente de SignalR manda el token en la query (WebSockets no admite cabeceras).
                OnMessageReceived = ctx =>
                {
                    var token = ctx.Request.Query["access_token"];
                    if (!string.IsNullOrEmpty(token) && ctx.Request.Path.StartsWithSegments(HubPath)) ctx.Token = token;
                    return Task.CompletedTask;
                },
                // Una cuenta borrada o suspendida deja de valer aunque su token no haya caducado.
                OnTokenValidated = ctx =>
                {
                    var name = ctx.Principal?.Identity?.Name ?? string.Empty;
                    if (!store.Locked(users => store.Find(users, name) is { Disabled: false })) ctx.Fail("Cuenta no válida.");
                    return Task.CompletedTask;
                },
            };
        });

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();

        var failures = new Dictionary<string, (int Count, DateTimeOffset Since)>(StringComparer.OrdinalIgnoreCase);
        int hours = config.GetValue("Jwt:Hours", 12);

        object Session(UserRecord u)
        {
            var expires = DateTimeOffset.UtcNow.AddHours(hours);
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Claims = new Dictionary<string, object> { ["name"] = u.Username, ["role"] = u.Role, ["perm"] = u.Permissions.ToArray() },
                Expires = expires.UtcDateTime,
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
            });
            return new { token, username = u.Username, expiresAtUtc = expires, role = u.Role, permissions = u.Permissions, mustChangePassword = u.MustChangePassword };
        }

        static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        static string? Ip(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString();

        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/api/auth/login", (LoginBody body, HttpContext ctx) =>
        {
            var name = body.Username?.Trim() ?? string.Empty;
            lock (failures)
            {
                if (failures.TryGetValue(name, out var f) && f.Count >= MaxFailedLogins && DateTimeOffset.UtcNow - f.Since < TimeSpan.FromMinutes(1))
                    return Error(429, "Demasiados intentos. Espera un minuto.");
            }
            (int Status, UserRecord? User) result = store.Locked<(int, UserRecord?)>(users =>
            {
                var user = store.Find(users, name);
                if (user is null || !UserStore.Verify(body.Password ?? string.Empty, user.PasswordHash)) return (401, null);
                if (user.Disabled) return (403, null);
                user.LastLoginAtUtc = DateTimeOffset.UtcNow;
                return (200, user);
            });
            if (result.Status == 401)
            {
                lock (failures)
                {
                    (int Count, DateTimeOffset Since) f = failures.GetValueOrDefault(name, (0, DateTimeOffset.UtcNow));
                    failures[name] = DateTimeOffset.UtcNow - f.Since < TimeSpan.FromMinutes(1) ? (f.Count + 1, f.Since) : (1, DateTimeOffset.UtcNow);
                }
                return Error(401, "Usuario o contraseña incorrectos.");
            }
            if (result.Status == 403) return Error(403, "La cuenta está deshabilitada.");
            lock (failures) failures.Remove(name);
            store.Save();
            store.Audit(result.User!.Username, "login", null, Ip(ctx));
            return Results.Ok(Session(result.User));
        });

        app.MapPost("/api/auth/change-password", (ChangePasswordBody body, ClaimsPrincipal principal, HttpContext ctx) =>
        {
            var name = principal.Identity!.Name!;
            if ((body.NewPassword ?? string.Empty).Length < MinPasswordLength) return Error(400, $"La contraseña debe tener al menos {MinPasswordLength} caracteres.");
            var user = store.Locked(users =>
            {
                var u = store.Find(users, name);
                if (u is null || !UserStore.Verify(body.CurrentPassword ?? string.Empty, u.PasswordHash)) return null;
                u.PasswordHash = UserStore.Hash(body.NewPassword!);
                u.MustChangePassword = false;
                return u;
            });
            if (user is null) return Error(400, "La contraseña actual no es correcta.");
            store.Save();
            store.Audit(name, "change_password", name, Ip(ctx));
            return Results.Ok(Session(user));
        }).RequireAuthorization();

        var admin = app.MapGroup("/api/admin").RequireAuthorization(p => p.RequireRole("admin"));

        admin.MapGet("/users", () => store.Locked(users => users.Select(u => new
        {
            u.Username, u.Role, u.Permissions, u.Disabled, u.MustChangePassword, u.CreatedAtUtc, u.LastLoginAtUtc
        }).ToList()));

        admin.MapPost("/users", (CreateUserBody body, ClaimsPrincipal principal, HttpContext ctx) =>
        {
            var name = body.Username?.Trim() ?? string.Empty;
            var role = body.Role ?? "user";
            if (name.Length == 0) return Error(400, "Falta el nombre de usuario.");
            if (role is not ("admin" or "user")) return Error(400, "Rol no válido.");
            if ((body.Password ?? string.Empty).Length < MinPasswordLength) return Error(400, $"La contraseña debe tener al menos {MinPasswordLength} caracteres.");
            bool created = store.Locked(users =>
            {
                if (store.Find(users, name) is not null) return false;
                users.Add(UserStore.New(name, body.Password!, role, body.Permissions ?? new(), mustChange: true));
                return true;
            });
            if (!created) return Error(409, $"El usuario '{name}' ya existe.");
            store.Save();
            store.Audit(principal.Identity!.Name!, "create_user", name, Ip(ctx));
            return Results.Ok();
        });

        admin.MapMethods("/users/{name}", new[] { "PATCH", "PUT" }, (string name, UpdateUserBody body, ClaimsPrincipal principal, HttpContext ctx) =>
        {
            if (body.Role is not (null or "admin" or "user")) return Error(400, "Rol no válido.");
            if (body.Password is not null && body.Password.Length < MinPasswordLength) return Error(400, $"La contraseña debe tener al menos {MinPasswordLength} caracteres.");
            var actions = store.Locked(users =>
            {
                var u = store.Find(users, name);
                if (u is null) return null;
                var done = new List<string>();
                if (body.Role is { } r && r != u.Role) { u.Role = r; done.Add(r == "admin" ? "promote" : "demote"); }
                if (body.Disabled is { } d && d != u.Disabled) { u.Disabled = d; done.Add(d ? "disable_user" : "enable_user"); }
                if (body.MustChangePassword is { } m && m != u.MustChangePassword) { u.MustChangePassword = m; done.Add(m ? "force_change_password" : "clear_change_password"); }
                if (body.Password is { } p) { u.PasswordHash = UserStore.Hash(p); done.Add("reset_password"); }
                if (body.Permissions is { } perms) { u.Permissions = perms; done.Add("update_permissions"); }
                return done;
            });
            if (actions is null) return Error(404, $"El usuario '{name}' no existe.");
            store.Save();
            foreach (var action in actions) store.Audit(principal.Identity!.Name!, action, name, Ip(ctx));
            return Results.Ok();
        });

        admin.MapDelete("/users/{name}", (string name, ClaimsPrincipal principal, HttpContext ctx) =>
        {
            if (!store.Locked(users => users.RemoveAll(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase)) > 0))
                return Error(404, $"El usuario '{name}' no existe.");
            store.Save();
            store.Audit(principal.Identity!.Name!, "delete_user", name, Ip(ctx));
            return Results.Ok();
        });

        admin.MapGet("/audit", (int? limit) => store.RecentAudit(limit ?? 100));

        // Versión publicada: la de la sección Release (versión, notas y el archivo que se descarga).
        app.MapGet("/api/version", (HttpContext ctx) =>
        {
            var version = config["Release:Version"];
            var file = config["Release:File"];
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return Results.NotFound();
            using var stream = File.OpenRead(file);
            var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
            return Results.Ok(new { version, url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/version/{Uri.EscapeDataString(Path.GetFileName(file))}", notes = config["Release:Notes"], sizeBytes = stream.Length, sha256 = sha });
        });
        app.MapGet("/api/version/{fileName}", (string fileName) =>
        {
            var file = config["Release:File"];
            return !string.IsNullOrWhiteSpace(file) && File.Exists(file) && Path.GetFileName(file) == fileName
                ? Results.File(Path.GetFullPath(file), "application/octet-stream")
                : Results.NotFound();
        });

        app.MapGet("/api/turn-credentials", () => Results.Ok(new
        {
            urls = config.GetSection("Turn:Urls").Get<List<string>>() ?? new(),
            username = config["Turn:Username"] ?? string.Empty,
            credential = config["Turn:Credential"] ?? string.Empty,
            ttl = config.GetValue("Turn:Ttl", 3600),
        })).RequireAuthorization();

        app.MapHub<SignalingHub>(HubPath).RequireAuthorization();
        return app;
    }
}
