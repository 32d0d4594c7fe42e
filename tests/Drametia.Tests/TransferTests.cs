/*
 * Tests the full file transfer pipeline between two clients through the test server. Each client
 * is its own DI container built like the app's, signed in as a different user. The sender
 * publishes files and gets a human code; the receiver resolves that code and receives into a
 * target folder. Progress is observed by polling TransferSession.State. The tests cover
 * byte-for-byte delivery, history in both directions, unknown codes, cancelling one file and a
 * whole transfer, a receiver that never answers the hello, and resuming from saved chunk state.
 * All clients share the process data folder, so history and resume state written by one are
 * visible to the other.
 */
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;
using Drametia.Services.Implementation;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Drametia.Tests;

public class TransferTests
{
    /// <summary>Los servicios de transferencia unidos como en App.ConfigureServices, ya con sesión iniciada.</summary>
    internal static async Task<IServiceProvider> SignedInClientAsync(AppSettings settings, string user, string password)
    {
        var provider = Client(settings);
        // Login runs on the container's singleton IAuthService, the same instance any service
        // built from this container that depends on IAuthService receives.
        Assert.True((await provider.GetRequiredService<IAuthService>().LoginAsync(user, password)).IsSuccess);
        return provider;
    }

    /// <summary>
    /// Every service is a singleton, so one provider stands for one client. Two providers model two
    /// separate clients. The provider is returned without a session.
    /// </summary>
    internal static IServiceProvider Client(AppSettings settings)
    {
        var services = new ServiceCollection();
        services.AddSingleton(settings);
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<ISignalingService, SignalRSignalingService>();
        services.AddSingleton<ITurnCredentialProvider, RestTurnCredentialProvider>();
        services.AddSingleton<IWebRtcTransportService, WebRtcTransportService>();
        services.AddSingleton<IFileService, FileService>();
        services.AddSingleton<IHashService, HashService>();
        services.AddSingleton<IResumeStateStore, ResumeStateStore>();
        services.AddSingleton<IHistoryStore, HistoryStore>();
        services.AddSingleton<IFileTransferService, FileTransferService>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// 64 KiB chunks are split into 16 KiB fragments, four per chunk, so even small test files span
    /// several chunks.
    /// </summary>
    internal static AppSettings SmallChunks(AppSettings settings)
    {
        settings.Transfer.ChunkSizeBytes = 64 * 1024;
        settings.Transfer.FragmentSizeBytes = 16 * 1024;
        return settings;
    }

    internal static List<TransferFileInfo> MakeFiles(string dir, params int[] sizes)
    {
        // The fixed seed makes file contents repeatable across runs. Files created in one call
        // draw successive bytes, so their contents differ.
        var random = new Random(7);
        return sizes.Select((size, i) =>
        {
            var path = Path.Combine(dir, $"archivo{i}.bin");
            var bytes = new byte[size];
            random.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            // RelativePath is only the file name, so the receiver writes each file directly under
            // the target folder, where the asserts look for it.
            return new TransferFileInfo { FileName = Path.GetFileName(path), RelativePath = Path.GetFileName(path), FullPath = path, Size = size };
        }).ToList();
    }

    /// <summary>
    /// Polls every 50 ms for up to 30 seconds until the state is one of those given. On timeout the
    /// message shows the current state and the error.
    /// </summary>
    internal static async Task WaitForAsync(TransferSession session, params TransferState[] states)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!states.Contains(session.State))
        {
            Assert.True(DateTime.UtcNow < deadline, $"Estado {session.State}, se esperaba {string.Join("/", states)} ({session.ErrorMessage}).");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task SendByCode_ReceiverGetsIdenticalFiles_AndBothHistoriesHoldIt()
    {
        await using var server = await TestServer.StartAsync();
        var sender = (await SignedInClientAsync(SmallChunks(server.Settings()), "ana", "ana12345")).GetRequiredService<IFileTransferService>();
        var receiverServices = await SignedInClientAsync(SmallChunks(server.Settings()), "admin", "admin1234");
        var receiver = receiverServices.GetRequiredService<IFileTransferService>();
        var files = MakeFiles(TestEnvironment.NewDir("origen"), 100, 200_000);
        var target = TestEnvironment.NewDir("destino");

        // With no signaling argument the send goes through the test server, and the HumanCode is
        // what the receiver uses to find it.
        var sending = await sender.StartSendAsync(files);
        var code = sending.Metadata.HumanCode;
        // Resolving only reads the transfer's metadata, including the file list, before anything
        // is received.
        var resolved = await receiver.ResolveCodeAsync(code);
        Assert.Equal(files.Select(f => f.FileName), resolved!.Files.Select(f => f.FileName));

        var receiving = await receiver.StartReceiveAsync(code, downloadDirectory: target);
        await WaitForAsync(sending, TransferState.Completed);
        await WaitForAsync(receiving, TransferState.Completed);

        foreach (var file in files)
            Assert.Equal(File.ReadAllBytes(file.FullPath), File.ReadAllBytes(Path.Combine(target, file.FileName)));
        // El estado pasa a Completed justo antes de escribir el historial: se espera a que aparezca.
        var store = receiverServices.GetRequiredService<IHistoryStore>();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        List<DownloadHistoryEntry> history;
        while ((history = await store.LoadAsync()).Count(e => e.HumanCode == code) < 2 && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.Contains(history, e => e.HumanCode == code && e.Direction == TransferDirection.Sending && e.Files.Count == 2);
        Assert.Contains(history, e => e.HumanCode == code && e.Direction == TransferDirection.Receiving && e.DestinationDirectory == target);
    }

    [Fact]
    public async Task UnknownCode_FailsWithTheServersMessage()
    {
        await using var server = await TestServer.StartAsync();
        var receiver = (await SignedInClientAsync(server.Settings(), "ana", "ana12345")).GetRequiredService<IFileTransferService>();

        // The server's refusal arrives as a SignalR HubException that carries the server's
        // message.
        var error = await Assert.ThrowsAsync<HubException>(() => receiver.ResolveCodeAsync("ZZZZ-ZZZZ"));
        Assert.Contains("no existe", error.Message);
    }

    [Fact]
    public async Task CancelFile_SkipsThatFile_AndCancel_EndsBothSides()
    {
        await using var server = await TestServer.StartAsync();
        var sender = (await SignedInClientAsync(SmallChunks(server.Settings()), "ana", "ana12345")).GetRequiredService<IFileTransferService>();
        var receiver = (await SignedInClientAsync(SmallChunks(server.Settings()), "admin", "admin1234")).GetRequiredService<IFileTransferService>();
        var files = MakeFiles(TestEnvironment.NewDir("origen"), 1000, 150_000);
        var target = TestEnvironment.NewDir("destino");

        var sending = await sender.StartSendAsync(files);
        var receiving = await receiver.StartReceiveAsync(sending.Metadata.HumanCode, downloadDirectory: target);
        // File index 1 is cancelled right after the receive starts. The transfer as a whole still
        // ends Completed, and only that file is skipped.
        receiver.CancelFile(receiving, 1);
        await WaitForAsync(sending, TransferState.Completed);
        await WaitForAsync(receiving, TransferState.Completed);
        Assert.True(File.Exists(Path.Combine(target, files[0].FileName)));
        Assert.False(File.Exists(Path.Combine(target, files[1].FileName)));
        // The cancellation reaches the sender's file state.
        Assert.True(sending.FileStates[1].Cancelled);

        var big = MakeFiles(TestEnvironment.NewDir("origen"), 8_000_000);
        var second = await sender.StartSendAsync(big);
        // Se cancela en cuanto empieza a enviar: 8 MB en loopback pueden terminar entre dos sondeos del estado.
        sender.SessionStateChanged += s => { if (s == second && s.State == TransferState.Transferring) sender.Cancel(s); };
        // Starting the receive is what moves the second session into Transferring, which triggers
        // the cancel.
        await receiver.StartReceiveAsync(second.Metadata.HumanCode, downloadDirectory: TestEnvironment.NewDir("destino"));
        await WaitForAsync(second, TransferState.Cancelled);
    }

    [Fact]
    public async Task ReceiverThatNeverAnswersTheHello_EndsTheSendInError()
    {
        await using var server = await TestServer.StartAsync();
        var settings = SmallChunks(server.Settings());
        // A 2-second peer timeout makes the silent receiver end the send well inside
        // WaitForAsync's 30 seconds.
        settings.Transfer.PeerTimeoutSeconds = 2;
        var sender = (await SignedInClientAsync(settings, "ana", "ana12345")).GetRequiredService<IFileTransferService>();
        var silent = await SignedInClientAsync(SmallChunks(server.Settings()), "admin", "admin1234");
        var sending = await sender.StartSendAsync(MakeFiles(TestEnvironment.NewDir("origen"), 1000));

        // Se une y abre el canal, pero nunca contesta al saludo del emisor.
        var signaling = silent.GetRequiredService<ISignalingService>();
        await signaling.ConnectAsync(default);
        var joined = await signaling.JoinTransferAsync(sending.Metadata.HumanCode, default);
        // Opening the receiver session joins the WebRTC channel without running the transfer
        // service, so the hello is never answered.
        await using var peer = await silent.GetRequiredService<IWebRtcTransportService>().CreateReceiverSessionAsync(joined.TransferId, default);

        // Waiting on Cancelled as well ends the wait early if the send ends that way; the next
        // assert then shows which state it reached.
        await WaitForAsync(sending, TransferState.Error, TransferState.Cancelled);
        Assert.Equal(TransferState.Error, sending.State);
    }

    [Fact]
    public async Task ResumedTransfer_SendsOnlyTheMissingChunks()
    {
        await using var server = await TestServer.StartAsync();
        var sender = (await SignedInClientAsync(SmallChunks(server.Settings()), "ana", "ana12345")).GetRequiredService<IFileTransferService>();
        var receiver = (await SignedInClientAsync(SmallChunks(server.Settings()), "admin", "admin1234")).GetRequiredService<IFileTransferService>();
        var files = MakeFiles(TestEnvironment.NewDir("origen"), 200_000);
        var target = TestEnvironment.NewDir("destino");
        var sending = await sender.StartSendAsync(files);
        var metadata = sending.Metadata;

        // Lo que dejó una recepción interrumpida: el primer trozo verificado en disco y en el estado guardado.
        var chunk = metadata.ChunkSizeBytes;
        // The partial file sits next to the final name with a ".pipapart" suffix and holds exactly
        // the first chunk's 65,536 bytes.
        File.WriteAllBytes(Path.Combine(target, files[0].FileName + ".pipapart"), File.ReadAllBytes(files[0].FullPath).AsSpan(0, (int)chunk).ToArray());
        // Saved in the shared data folder under the real TransferId, so the receiver finds this
        // state when it joins.
        await new ResumeStateStore().SaveAsync(new PersistedTransferState
        {
            TransferId = metadata.TransferId,
            HumanCode = metadata.HumanCode,
            Direction = TransferDirection.Receiving,
            ChunkSizeBytes = chunk,
            TotalBytes = metadata.TotalBytes,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Files = [new TransferFileState { FileIndex = 0, RelativePath = files[0].RelativePath, FileName = files[0].FileName, TotalSize = files[0].Size, VerifiedChunks = [0] }],
        }, default);

        var receiving = await receiver.StartReceiveAsync(metadata.HumanCode, downloadDirectory: target);
        await WaitForAsync(sending, TransferState.Completed);
        await WaitForAsync(receiving, TransferState.Completed);

        // 200,000 bytes at 65,536 per chunk gives chunks 0..3, the last being 3,392 bytes. Chunk 0
        // was already verified, so the sender verifies only 1, 2 and 3.
        Assert.Equal(new long[] { 1, 2, 3 }, sending.FileStates[0].VerifiedChunks.Order());
        Assert.Equal(File.ReadAllBytes(files[0].FullPath), File.ReadAllBytes(Path.Combine(target, files[0].FileName)));
    }
}
