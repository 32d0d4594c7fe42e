/*
 * Tests AuthService against the test server's seeded users: login and the permission flags it
 * sets, the token kept across instances, sign-out, the mapping of failures to LoginFailureReason,
 * and password change. A ServerStatusService check is also run against the live server and against
 * a port where nothing listens. Each new AuthService is built from fresh settings, so anything it
 * knows without logging in must have been read back from what an earlier instance stored.
 */
using Drametia.Services;
using Drametia.Services.Implementation;

namespace Drametia.Tests;

public class AuthTests
{
    [Fact]
    public async Task SeededUser_SignsIn_TokenIsSavedWithPermissions_AndSignOutForgetsIt()
    {
        await using var server = await TestServer.StartAsync();
        IAuthService auth = new AuthService(server.Settings());

        var result = await auth.LoginAsync("ana", "ana12345");

        Assert.True(result.IsSuccess);
        Assert.Equal("ana", auth.Username);
        Assert.False(auth.IsAdmin);
        Assert.True(auth.CanSeeDevices);
        Assert.False(auth.CanSeeTools);
        // This instance never logged in, so a valid token here shows that the login stored it
        // where any new AuthService reads it.
        var reloaded = new AuthService(server.Settings());
        Assert.True(reloaded.HasValidToken);
        Assert.Equal(auth.Token, reloaded.Token);

        int expired = 0;
        auth.SessionExpired += (_, _) => expired++;
        // SignOut raises SessionExpired exactly once and also removes the stored token, as the
        // check on a fresh instance below confirms.
        auth.SignOut();
        Assert.Equal(1, expired);
        Assert.False(auth.HasValidToken);
        Assert.False(new AuthService(server.Settings()).HasValidToken);
    }

    [Fact]
    public async Task Login_MapsWrongPasswordDisabledAndRateLimit()
    {
        await using var server = await TestServer.StartAsync();
        IAuthService auth = new AuthService(server.Settings());

        Assert.Equal(LoginFailureReason.InvalidCredentials, (await auth.LoginAsync("ana", "mala-clave")).Failure);
        Assert.Equal(LoginFailureReason.Disabled, (await auth.LoginAsync("bloqueado", "bloqueado1")).Failure);
        // This makes five wrong passwords for ana (one above plus four here); after that even the
        // correct password is refused with RateLimited.
        for (int i = 0; i < 4; i++) await auth.LoginAsync("ana", "mala-clave");
        Assert.Equal(LoginFailureReason.RateLimited, (await auth.LoginAsync("ana", "ana12345")).Failure);
    }

    [Fact]
    public async Task ChangePassword_RenewsTheSession_AndClearsMustChange()
    {
        await using var server = await TestServer.StartAsync();
        IAuthService auth = new AuthService(server.Settings());
        Assert.True((await auth.LoginAsync("admin", "admin1234")).IsSuccess);
        Assert.True(auth.MustChangePassword);
        Assert.True(auth.IsAdmin);

        // A wrong current password surfaces as ServerError, not InvalidCredentials.
        Assert.Equal(LoginFailureReason.ServerError, (await auth.ChangePasswordAsync("equivocada", "nueva-clave-1")).Failure);
        Assert.True((await auth.ChangePasswordAsync("admin1234", "nueva-clave-1")).IsSuccess);

        Assert.False(auth.MustChangePassword);
        Assert.True(auth.HasValidToken);
        // A separate instance logs in with the new password, proving that the server stored the
        // change.
        Assert.True((await ((IAuthService)new AuthService(server.Settings())).LoginAsync("admin", "nueva-clave-1")).IsSuccess);
    }

    [Fact]
    public async Task ServerStatus_IsOnlineAgainstTheServer_AndOfflineWhenNothingListens()
    {
        await using var server = await TestServer.StartAsync();
        var online = new ServerStatusService(server.Settings());
        await online.CheckNowAsync();
        Assert.Equal(ServerHealthStatus.Online, online.Status);

        // FreePort hands back a port that was just released, so nothing answers there and the
        // check reports Offline.
        var offline = new ServerStatusService(new() { Signaling = { Url = $"ws://127.0.0.1:{TestServer.FreePort()}/signaling" } });
        await offline.CheckNowAsync();
        Assert.Equal(ServerHealthStatus.Offline, offline.Status);
    }
}
