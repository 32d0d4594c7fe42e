/*
 * Tests the update check and download against the test server's release settings, and a settings
 * round trip. The server is given a release file, version and notes through extra command-line
 * arguments. UpdateService compares that version with the running one and downloads the served
 * bytes. SettingsLoader and DeviceIdentity must read back saved values from the test data folder.
 */
using Drametia.Infrastructure;
using Drametia.Services;
using Drametia.Services.Implementation;

namespace Drametia.Tests;

public class UpdateTests
{
    [Fact]
    public async Task NewerVersion_IsAvailableWithNotes_AndDownloadsTheServedBytes()
    {
        var release = Path.Combine(TestEnvironment.NewDir("release"), "Drametia-9.9.9.9.exe");
        var bytes = new byte[300_000];
        new Random(3).NextBytes(bytes);
        await File.WriteAllBytesAsync(release, bytes);
        // These arguments become the server's Release configuration, passed after the defaults in
        // TestServer.StartAsync.
        await using var server = await TestServer.StartAsync("--Release:Version=9.9.9.9", "--Release:File=" + release, "--Release:Notes=Novedades de prueba");
        IUpdateService updates = new UpdateService(server.Settings());

        await updates.CheckNowAsync();

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, updates.Status);
        Assert.Equal("9.9.9.9", updates.LatestVersion);
        Assert.Equal("Novedades de prueba", updates.ReleaseNotes);
        double last = 0;
        // DownloadAsync returns the local path of the downloaded file, which must match the served
        // bytes exactly.
        var path = await updates.DownloadAsync(new Progress<double>(p => last = p));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task SameVersion_IsUpToDate_AndNoServer_IsAnErrorWithAMessage()
    {
        var release = Path.Combine(TestEnvironment.NewDir("release"), "Drametia.exe");
        await File.WriteAllBytesAsync(release, [1, 2, 3]);
        // Serving the running version itself makes the check report UpToDate.
        await using var server = await TestServer.StartAsync("--Release:Version=" + AppVersion.Current, "--Release:File=" + release);
        IUpdateService same = new UpdateService(server.Settings());
        await same.CheckNowAsync();
        Assert.Equal(UpdateCheckStatus.UpToDate, same.Status);

        // Nothing listens on the free port, so the check ends in Error with a connection message.
        IUpdateService offline = new UpdateService(new() { Signaling = { Url = $"ws://127.0.0.1:{TestServer.FreePort()}/signaling" } });
        await offline.CheckNowAsync();
        Assert.Equal(UpdateCheckStatus.Error, offline.Status);
        Assert.StartsWith("No se pudo contactar con el servidor", offline.ErrorMessage);
    }

    [Fact]
    public void SavedSettingsAndDeviceName_AreReadBackByAFreshLoad()
    {
        // Loads from the test data folder that TestEnvironment set up, so the real user settings
        // are not touched.
        var settings = SettingsLoader.Load();
        settings.DownloadDirectory = Path.Combine(TestEnvironment.Root, "descargas");
        settings.Receive.AutoAccept = true;
        SettingsLoader.Save(settings);
        // The device name is saved by DeviceIdentity, apart from the settings file, and a new
        // DeviceIdentity on the reloaded settings must see it.
        new DeviceIdentity(settings).SetName("Portátil de Ana");

        var reloaded = SettingsLoader.Load();
        Assert.Equal(settings.DownloadDirectory, reloaded.DownloadDirectory);
        Assert.True(reloaded.Receive.AutoAccept);
        Assert.Equal("Portátil de Ana", new DeviceIdentity(reloaded).DeviceName);
    }
}
