using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>
/// Service for the complete file transfer workflow:
/// - Create transfer code + wait for join
/// - Join existing transfer
/// - Send/receive files via WebRTC DataChannel
/// - Support for pause/resume and cancel
/// </summary>
public interface IFileTransferService
{
    /// <summary>
    /// Starts a new transfer for sending files.
    /// Returns a session with a human readable code.
    /// </summary>
    Task<TransferSession> StartSendAsync(IReadOnlyList<TransferFileInfo> files, string? existingTransferId = null, CancellationToken ct = default, ISignalingService? signaling = null);

    /// <summary>
    /// Starts the receive side: resolves the code, negotiates the transfer
    /// and downloads all files to <paramref name="downloadDirectory"/>
    /// (or the default download folder if null).
    /// </summary>
    Task<TransferSession> StartReceiveAsync(string humanCode, CancellationToken ct = default, ISignalingService? signaling = null, string? downloadDirectory = null);

    /// <summary>Resolves a human code into transfer metadata without downloading.</summary>
    Task<TransferMetadata?> ResolveCodeAsync(string humanCode, CancellationToken ct = default, ISignalingService? signaling = null);

    /// <summary>Cancels an ongoing transfer.</summary>
    void Cancel(TransferSession session);

    /// <summary>Removes a single file from an ongoing transfer without cancelling the rest.</summary>
    void CancelFile(TransferSession session, int fileIndex);

    /// <summary>Event when a transfer session state changes.</summary>
    event Action<TransferSession>? SessionStateChanged;
}

/// <summary>Why a transfer failed.</summary>
public enum TransferFailureReason
{
    /// <summary>
    /// Members follow declaration order, so new reasons go at the end to keep the numeric values of
    /// existing ones unchanged if they are ever stored or sent as integers.
    /// </summary>
    SignalingError,
    ConnectionFailed,
    TimedOut,
    PeerRejected,
    /// <summary>
    /// PeerCancelled and Cancelled are separate values, so a cancel from the other side stays
    /// distinguishable from a local one.
    /// </summary>
    PeerCancelled,
    IntegrityMismatch,
    LocalError,
    Cancelled
}
