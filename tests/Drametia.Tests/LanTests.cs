/*
 * Tests LAN discovery and the LAN listener on loopback. Two LanDiscoveryService instances with
 * crosswise UDP ports and separate identities must find each other, then drop each other on Bye or
 * TTL expiry. LanIncomingListener is driven by LanSignalingService initiators for accepted and
 * rejected file offers, and by a raw TCP line for short text. Waits poll with deadlines because
 * discovery runs on timers.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;
using Drametia.Services;
using Drametia.Services.Implementation;
using Microsoft.Extensions.DependencyInjection;

namespace Drametia.Tests;

public class LanTests
{
    /// <summary>Una identidad de equipo propia (device.json en otra carpeta de datos).</summary>
    private static DeviceIdentity IdentityIn(string dataDir)
    {
        // DeviceIdentity's constructor reads its folder from XDG_DATA_HOME, so the variable is
        // switched just for construction and restored in finally even if it throws. This gives
        // each instance its own device.json and identity.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
        try { return new DeviceIdentity(new AppSettings()); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }

    private static AppSettings LanSettings(int udpPort, int targetPort, int tcpPort)
    {
        var settings = new AppSettings();
        settings.LanDiscovery.UdpPort = udpPort;
        settings.LanDiscovery.TargetAddress = "127.0.0.1";
        settings.LanDiscovery.TargetPort = targetPort;
        settings.LanDiscovery.TcpPort = tcpPort;
        settings.LanDiscovery.AnnounceIntervalSeconds = 1;
        settings.LanDiscovery.CleanupIntervalSeconds = 1;
        settings.LanDiscovery.TtlSeconds = 2;
        return settings;
    }

    /// <summary>
    /// Polls every 50 ms and fails the test if the condition is still false after 10 seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "La condición no se cumplió a tiempo.");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task TwoInstances_SeeEachOther_AndDropTheOtherAfterByeOrTtl()
    {
        int portA = TestServer.FreePort(), portB = TestServer.FreePort();
        // One AuthService with default settings, never signed in, is shared by both instances.
        var auth = new AuthService(new AppSettings());
        await using var a = new LanDiscoveryService(LanSettings(portA, portB, 40001), IdentityIn(TestEnvironment.NewDir("a")), auth);
        await using var b = new LanDiscoveryService(LanSettings(portB, portA, 40002), IdentityIn(TestEnvironment.NewDir("b")), auth);
        var lost = new List<LanDevice>();
        a.DeviceLost += (_, d) => lost.Add(d);

        await a.StartAsync();
        await b.StartAsync();
        await Until(() => a.Devices.Count == 1 && b.Devices.Count == 1);
        // a learns b's address and TCP port 40002 from b's announcements.
        Assert.Equal(("127.0.0.1", 40002), (a.Devices[0].IpAddress, a.Devices[0].TcpPort));
        Assert.Equal(40001, b.Devices[0].TcpPort);

        await b.StopAsync(); // se despide con Bye
        await Until(() => a.Devices.Count == 0);
        // The device reported lost is b, identified by its TCP port.
        Assert.Equal(40002, Assert.Single(lost).TcpPort);

        await b.StartAsync();
        await Until(() => a.Devices.Count == 1);
        b.AnnounceEnabled = false; // deja de anunciarse: caduca por TTL
        await Until(() => a.Devices.Count == 0);
        // The TTL expiry adds the second loss, after the one from Bye.
        Assert.Equal(2, lost.Count);
    }

    /// <summary>
    /// Starts a listener on a free port with small chunks. The receiver provider uses the
    /// listener's settings and the sender provider separate ones. The caller must dispose the
    /// listener.
    /// </summary>
    private static async Task<(LanIncomingListener Listener, IServiceProvider Receiver, IServiceProvider Sender, int Port)> OfferSetupAsync()
    {
        int port = TestServer.FreePort();
        var settings = TransferTests.SmallChunks(new AppSettings());
        settings.LanDiscovery.TcpPort = port;
        var listener = new LanIncomingListener(settings);
        await listener.StartAsync();
        return (listener, TransferTests.Client(settings), TransferTests.Client(TransferTests.SmallChunks(new AppSettings())), port);
    }

    [Fact]
    public async Task AcceptedOffer_CarriesTwoFilesIntact_OverTheLanSignaling()
    {
        var (listener, receiver, sender, port) = await OfferSetupAsync();
        await using var _ = listener;
        var target = TestEnvironment.NewDir("destino");
        var receiving = new TaskCompletionSource<TransferSession>();
        listener.OfferReceived += async (_, offer) =>
        {
            // The label combines the initiator's device name and user as "name (user)".
            Assert.Equal("Emisor (ana)", offer.SenderLabel);
            // The accepted session is passed out through the TaskCompletionSource so the test body
            // can await it.
            receiving.TrySetResult(await offer.AcceptAsync(receiver.GetRequiredService<IFileTransferService>(), "Receptor", "luis", target));
        };
        // Two files of 5,000 and 180,000 bytes; with 64 KiB chunks the second spans three chunks.
        var files = TransferTests.MakeFiles(TestEnvironment.NewDir("origen"), 5_000, 180_000);

        var signaling = await LanSignalingService.ConnectInitiatorAsync("127.0.0.1", port, Guid.Empty, "Emisor", "ana", default);
        // Passing the LAN signaling routes this send through the listener's connection rather than
        // the test server.
        var sending = await sender.GetRequiredService<IFileTransferService>().StartSendAsync(files, null, default, signaling);
        var received = await receiving.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await TransferTests.WaitForAsync(sending, TransferState.Completed);
        await TransferTests.WaitForAsync(received, TransferState.Completed);
        foreach (var file in files)
            Assert.Equal(File.ReadAllBytes(file.FullPath), File.ReadAllBytes(Path.Combine(target, file.FileName)));
    }

    [Fact]
    public async Task RejectedOffer_FailsTheSendWithTheReason()
    {
        var (listener, _, sender, port) = await OfferSetupAsync();
        await using var __ = listener;
        // The reject reason travels back and becomes the sender's exception message.
        listener.OfferReceived += (_, offer) => offer.Reject("No, gracias.");
        var files = TransferTests.MakeFiles(TestEnvironment.NewDir("origen"), 1_000);

        var signaling = await LanSignalingService.ConnectInitiatorAsync("127.0.0.1", port, Guid.Empty, "Emisor", "ana", default);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => sender.GetRequiredService<IFileTransferService>().StartSendAsync(files, null, default, signaling));
        Assert.Equal("No, gracias.", error.Message);
    }

    [Fact]
    public async Task ShortText_ReachesTextReceived()
    {
        var (listener, _, _, port) = await OfferSetupAsync();
        await using var _ = listener;
        var received = new TaskCompletionSource<LanIncomingText>();
        listener.TextReceived += (_, text) => received.TrySetResult(text);

        // A raw client writes one newline-terminated JSON LanMessage, the form the listener reads
        // from the TCP stream.
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var line = JsonSerializer.Serialize(new LanMessage { Type = LanMessageType.Text, DeviceName = "Portátil", User = "ana", Text = "hola 👋" }, LanMessagesJsonContext.Default.LanMessage) + "\n";
        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(line));

        var text = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The emoji and accented characters survive the UTF-8 line.
        Assert.Equal(("hola 👋", "Portátil (ana)"), (text.Text, text.SenderLabel));
    }
}
