using System;
using System.Threading;
using System.Threading.Tasks;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>
/// Establishes WebRTC peer connections for the transparent direct transfer path.
/// Signaling is done via the Cloudflare Worker (created / joined over the transfer WebSocket).
/// </summary>
public interface IWebRtcTransportService
{
    /// <summary>Sender side: creates an offer and waits for the answer + ICE.</summary>
    Task<IWebRtcPeerSession> CreateSenderSessionAsync(
        Guid transferId,
        CancellationToken ct,
        ISignalingService? signaling = null);

    /// <summary>Receiver side: waits for an offer, creates an answer.</summary>
    Task<IWebRtcPeerSession> CreateReceiverSessionAsync(
        Guid transferId,
        CancellationToken ct,
        ISignalingService? signaling = null);
}

/// <summary>
/// An established WebRTC session whose reliable and ordered text channel is used
/// for the existing Drametia control + file protocol. Implementations stay
/// transport-specific and do not leak DataChannel objects.
/// </summary>
public interface IWebRtcPeerSession : IAsyncDisposable
{
    /// <summary>True once the control channel is open.</summary>
    bool IsDataChannelOpen { get; }

    /// <summary>Whether the connection is P2P (candidate pair inspection) or relayed.</summary>
    TransferConnectionKind ConnectionKind { get; }

    /// <summary>Sends a JSON control message (UTF-8 text).</summary>
    void SendControl(string json);

    /// <summary>Sends file bytes (Span overload keeps the chunk path allocation-free).</summary>
    void SendBinary(ReadOnlySpan<byte> data);

    /// <summary>Raised with each received JSON control message.</summary>
    event Action<string>? ControlReceived;

    /// <summary>Raised with each received file chunk.</summary>
    event Action<ReadOnlyMemory<byte>>? BinaryReceived;

    /// <summary>Raised once the data channel opens.</summary>
    event Action? Opened;

    /// <summary>Raised when the whole session closed.</summary>
    event Action? Closed;

    /// <summary>Raised when a DataChannel or connection fails.</summary>
    event Action<string>? Failed;

    /// <summary>Waits until the control channel is open, a failure happens, or cancellation occurs.</summary>
    Task WaitUntilOpenAsync(CancellationToken ct);
}
