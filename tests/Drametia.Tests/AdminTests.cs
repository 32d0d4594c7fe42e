/*
 * Tests for the user administration service and panel against a local test server started per
 * test. Each test signs in through an AuthService and passes that instance into UserAdminService
 * or AdminViewModel, so both work on the same session. The tests cover the create, update and
 * delete cycle and its audit trail, the panel's status message, and the HTTP status codes and
 * server messages returned on refusal.
 */
using Drametia.Services;
using Drametia.Services.Implementation;
using Drametia.ViewModels;

namespace Drametia.Tests;

public class AdminTests
{
    /// <summary>
    /// Signs in on a fresh AuthService and hands that same instance to UserAdminService. It is also
    /// used for the plain user ana, so success here only means the login worked, not that the
    /// account is an admin.
    /// </summary>
    private static async Task<IUserAdminService> SignedInAdminAsync(TestServer server, string user, string password)
    {
        var settings = server.Settings();
        IAuthService auth = new AuthService(settings);
        Assert.True((await auth.LoginAsync(user, password)).IsSuccess);
        return new UserAdminService(settings, auth);
    }

    [Fact]
    public async Task Admin_CreatesUpdatesAndDeletesAUser_AndEachChangeIsAudited()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await SignedInAdminAsync(server, "admin", "admin1234");

        // The last argument is the permission list, and a new user must change its password.
        Assert.True((await admin.CreateUserAsync("luis", "temporal1", "user", ["tools"])).IsSuccess);
        var luis = Assert.Single((await admin.GetUsersAsync()).Data!, u => u.Username == "luis");
        Assert.Equal(("user", true), (luis.Role, luis.MustChangePassword));
        Assert.Equal(["tools"], luis.Permissions);

        Assert.True((await admin.UpdateUserAsync("luis", new AdminUserUpdate
        {
            Role = "admin", Disabled = true, MustChangePassword = false, Password = "otra-clave", Permissions = ["devices"],
        })).IsSuccess);
        luis = Assert.Single((await admin.GetUsersAsync()).Data!, u => u.Username == "luis");
        Assert.Equal(("admin", true, false), (luis.Role, luis.Disabled, luis.MustChangePassword));
        Assert.Equal(["devices"], luis.Permissions);

        Assert.True((await admin.DeleteUserAsync("luis")).IsSuccess);
        Assert.DoesNotContain((await admin.GetUsersAsync()).Data!, u => u.Username == "luis");

        var auditResult = await admin.GetAuditAsync(50);
        Assert.True(auditResult.IsSuccess, auditResult.StatusCode + " " + auditResult.ErrorMessage);
        var audit = auditResult.Data!;
        var actions = audit.Where(a => a.Target == "luis").Select(a => a.Action).ToList();
        // The audit is read newest first, so one UpdateUserAsync call shows up as five entries in
        // reverse order: promote, disable_user, clear_change_password, reset_password,
        // update_permissions.
        Assert.Equal(["delete_user", "update_permissions", "reset_password", "clear_change_password", "disable_user", "promote", "create_user"], actions);
        Assert.All(audit.Where(a => a.Target == "luis"), a => Assert.Equal("admin", a.Actor));
        // The argument caps how many entries come back: asking for 1 yields exactly one.
        Assert.Single((await admin.GetAuditAsync(1)).Data!);
    }

    [Fact]
    public async Task AdminPanel_KeepsTheConfirmation_AfterRefreshingTheList()
    {
        await using var server = await TestServer.StartAsync();
        var settings = server.Settings();
        IAuthService auth = new AuthService(settings);
        Assert.True((await auth.LoginAsync("admin", "admin1234")).IsSuccess);
        var panel = new AdminViewModel(new UserAdminService(settings, auth), auth);

        Assert.True(await panel.CreateUserAsync("marta", "temporal1", "user"));
        Assert.Contains(panel.Users, u => u.Username == "marta");
        // The message set by the create must survive the list reload that follows it inside
        // CreateUserAsync.
        Assert.Equal("Usuario 'marta' creado.", panel.StatusMessage);
    }

    [Fact]
    public async Task PlainUser_IsRefused_AndFailedCreatesCarryTheServersMessage()
    {
        await using var server = await TestServer.StartAsync();
        var user = await SignedInAdminAsync(server, "ana", "ana12345");
        var refused = await user.GetUsersAsync();
        // ana has only the devices permission, so every admin call, reads and deletes alike, comes
        // back 403.
        Assert.Equal(403, refused.StatusCode);
        Assert.Equal(403, (await user.DeleteUserAsync("admin")).StatusCode);

        var admin = await SignedInAdminAsync(server, "admin", "admin1234");
        var shortPassword = await admin.CreateUserAsync("pepe", "corta", "user");
        // "corta" has 5 characters, and the 400 message names the 8-character minimum.
        Assert.Equal(400, shortPassword.StatusCode);
        Assert.Contains("8 caracteres", shortPassword.ErrorMessage);
        var existing = await admin.CreateUserAsync("ana", "larga-clave", "user");
        // Creating a name that already exists gives 409 rather than overwriting the user.
        Assert.Equal(409, existing.StatusCode);
        Assert.Contains("ya existe", existing.ErrorMessage);
    }
}
