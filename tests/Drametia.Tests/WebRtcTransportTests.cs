/*
 * Tests the WebRTC transport end to end inside one process. Two loopback signaling objects are
 * linked to each other, so each description or candidate one side sends is raised on the other as
 * a remote message. One transport service builds a sender session and a receiver session for the
 * same transfer id, and each test starts only once both data channels report open. One test checks
 * that control JSON and a large binary frame cross in both directions; the other checks that
 * disposing the sender closes the receiver.
 */
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;
using Drametia.Services;
using Drametia.Services.Implementation;

namespace Drametia.Tests;

/// <summary>Señalización en memoria: lo que una parte envía llega a la otra como mensaje remoto.</summary>
internal sealed class LoopbackSignaling : ISignalingService
{
    /// <summary>
    /// Must be set before anything is sent, because both send methods dereference it with the
    /// null-forgiving operator.
    /// </summary>
    public LoopbackSignaling? Peer { get; set; }
    public bool IsConnected => true;
    public event EventHandler<SignalingEventArgs>? MessageReceived;
    /// <summary>
    /// The accessors discard handlers, so connection-state subscribers are never called.
    /// </summary>
    public event EventHandler<bool>? ConnectionStateChanged { add { } remove { } }

    public Task SendDescriptionAsync(Guid transferId, string sdp, string sdpType, CancellationToken ct)
    {
        // The event is raised on the peer, with the peer as sender, synchronously on the calling
        // thread.
        Peer!.MessageReceived?.Invoke(Peer, new SignalingEventArgs(SignalingMessageKind.RemoteDescription, transferId, Sdp: sdp, SdpType: sdpType));
        return Task.CompletedTask;
    }

    public Task SendCandidateAsync(Guid transferId, string candidate, string? mid, CancellationToken ct)
    {
        Peer!.MessageReceived?.Invoke(Peer, new SignalingEventArgs(SignalingMessageKind.RemoteCandidate, transferId, Candidate: candidate, CandidateMid: mid));
        return Task.CompletedTask;
    }

    public Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Creating, joining or resolving a transfer throws, so these tests drive sessions only by
    /// transfer id.
    /// </summary>
    public Task<TransferCreatedResult> CreateTransferAsync(TransferMetadata metadata, CancellationToken ct) => throw new NotSupportedException();
    public Task<TransferJoinResult> JoinTransferAsync(string humanCode, CancellationToken ct) => throw new NotSupportedException();
    public Task<TransferMetadata?> ResolveCodeAsync(string humanCode, CancellationToken ct) => throw new NotSupportedException();
    public Task NotifyReadyAsync(Guid transferId, CancellationToken ct) => Task.CompletedTask;
    public Task LeaveAsync(Guid transferId, CancellationToken ct) => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public class WebRtcTransportTests
{
    private static async Task<(IWebRtcPeerSession Sender, IWebRtcPeerSession Receiver)> OpenPairAsync()
    {
        var a = new LoopbackSignaling();
        var b = new LoopbackSignaling { Peer = a };
        // The link must go both ways; otherwise replies from the receiver side would hit a null
        // Peer.
        a.Peer = b;
        var settings = new AppSettings();
        var transport = new WebRtcTransportService(a, new ConfigTurnCredentialProvider(settings), settings);
        var id = Guid.NewGuid();
        var sender = await transport.CreateSenderSessionAsync(id, default);
        // The receiver session is given b, so its answers and candidates route back through a to
        // the sender.
        var receiver = await transport.CreateReceiverSessionAsync(id, default, b);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Both sessions share one ten-second budget to open. The timeout source is disposed on
        // return, after the wait has finished.
        await Task.WhenAll(sender.WaitUntilOpenAsync(timeout.Token), receiver.WaitUntilOpenAsync(timeout.Token));
        return (sender, receiver);
    }

    [Fact]
    public async Task Sessions_Open_AndCarryControlAndLargeBinaryFramesBothWays()
    {
        var (sender, receiver) = await OpenPairAsync();
        Assert.Equal(TransferConnectionKind.P2P, sender.ConnectionKind);

        var control = new TaskCompletionSource<string>();
        var binary = new TaskCompletionSource<byte[]>();
        // TrySetResult keeps only the first message, so later deliveries do not throw.
        receiver.ControlReceived += json => control.TrySetResult(json);
        receiver.BinaryReceived += data => binary.TrySetResult(data.ToArray());
        var back = new TaskCompletionSource<string>();
        sender.ControlReceived += json => back.TrySetResult(json);

        // Seed 1 makes the 200,000-byte payload repeatable. The whole frame must arrive
        // byte-for-byte equal.
        var payload = new byte[200_000];
        new Random(1).NextBytes(payload);
        var frame = DataFrameCodec.BuildData(1, 2, 0, payload);
        sender.SendControl(ControlCodec.Serialize(new ControlHello { Role = "sender", TransferId = "x" }));
        sender.SendBinary(frame);
        receiver.SendControl(ControlCodec.Serialize(new ControlHelloAck()));

        Assert.IsType<ControlHello>(ControlCodec.Deserialize(await control.Task.WaitAsync(TimeSpan.FromSeconds(10))));
        Assert.Equal(frame, await binary.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.IsType<ControlHelloAck>(ControlCodec.Deserialize(await back.Task.WaitAsync(TimeSpan.FromSeconds(10))));

        await sender.DisposeAsync();
        await receiver.DisposeAsync();
    }

    [Fact]
    public async Task DisposingOneSide_ClosesTheOther()
    {
        var (sender, receiver) = await OpenPairAsync();
        var closed = new TaskCompletionSource();
        // Subscribing before the sender is disposed ensures the close notification cannot be
        // missed.
        receiver.Closed += () => closed.TrySetResult();

        await sender.DisposeAsync();

        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(receiver.IsDataChannelOpen);
        // Once the session is closed, sending on the receiver must throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => receiver.SendControl("{}"));
        await receiver.DisposeAsync();
    }
}
