/*
 * Starts the real server app in-process on a free loopback port, with a users file written to a
 * fresh folder, and gives clients AppSettings that point at its hub. The assembly-wide attribute
 * turns off test parallelization, since tests share the process's environment variables and data
 * folder. Each test starts its own server and disposes it with await using.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Drametia.Infrastructure;
using Drametia.Server;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Drametia.Tests;

/// <summary>El servidor sustituto arrancado en un puerto libre de 127.0.0.1 con sus propios usuarios.</summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string Url { get; }
    public string Dir { get; }

    private TestServer(WebApplication app, string url, string dir)
    {
        _app = app;
        Url = url;
        Dir = dir;
    }

    /// <summary>
    /// Binds to port 0 so the OS picks a port, reads it, then releases it. The port is only known
    /// to be free at the moment it was released.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Usuarios: admin (debe cambiar la contraseña), ana (devices), bloqueado (deshabilitado).</summary>
    public static async Task<TestServer> StartAsync(params string[] extraArgs)
    {
        var dir = TestEnvironment.NewDir("server");
        var blocked = UserStore.New("bloqueado", "bloqueado1", "user", [], mustChange: false);
        blocked.Disabled = true;
        var users = new List<UserRecord>
        {
            UserStore.New("admin", "admin1234", "admin", [], mustChange: true),
            UserStore.New("ana", "ana12345", "user", ["devices"], mustChange: false),
            blocked,
        };
        var usersFile = Path.Combine(dir, "users.json");
        // The users file is written in web JSON defaults (camelCase) before the app is built, so
        // the server finds it at startup.
        await File.WriteAllTextAsync(usersFile, JsonSerializer.Serialize(users, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var url = $"http://127.0.0.1:{FreePort()}";
        // Extra arguments are appended after the defaults; UpdateTests uses them to pass Release:*
        // settings.
        var app = ServerApp.Build(["--urls", url, "--UsersFile", usersFile, .. extraArgs]);
        await app.StartAsync();
        return new TestServer(app, url, dir);
    }

    /// <summary>
    /// Turns the http URL into ws and appends the hub path. Each call returns a new AppSettings, so
    /// a test can change one copy (as SmallChunks does) without touching others.
    /// </summary>
    public AppSettings Settings() => new() { Signaling = { Url = Url.Replace("http://", "ws://") + ServerApp.HubPath } };

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
