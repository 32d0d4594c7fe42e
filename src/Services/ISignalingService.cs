using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services;

/// <summary>
/// P2P-Signalisierung via Cloudflare Worker WebSocket.
/// Kommuniziert mit dem LAN-Signaling-Server für WebRTC-Handshake.
/// </summary>
public interface ISignalingService : IAsyncDisposable
{
    /// <summary>Ob die Verbindung zum Signaling-Server besteht.</summary>
    bool IsConnected { get; }

    /// <summary>Event wenn eine Signal-Nachricht empfangen wurde.</summary>
    event EventHandler<SignalingEventArgs>? MessageReceived;

    /// <summary>Event bei Verbindungsstatus-Änderung.</summary>
    event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>Verbindet mit dem Signaling-Server.</summary>
    Task ConnectAsync(CancellationToken ct);

    /// <summary>Erstellt einen neuen Transfer und gibt die Transfer-ID + Code zurück.</summary>
    Task<TransferCreatedResult> CreateTransferAsync(TransferMetadata metadata, CancellationToken ct);

    /// <summary>Tritt einem Transfer anhand des Codes bei.</summary>
    Task<TransferJoinResult> JoinTransferAsync(string humanCode, CancellationToken ct);

    /// <summary>Löst einen Transfer-Code auf (ohne beizutreten).</summary>
    Task<TransferMetadata?> ResolveCodeAsync(string humanCode, CancellationToken ct);

    /// <summary>Sendet ein Signaling-Event (Offer/Answer/Candidate).</summary>
    Task SendDescriptionAsync(Guid transferId, string sdp, string sdpType, CancellationToken ct);

    /// <summary>Sendet einen ICE-Candidate.</summary>
    Task SendCandidateAsync(Guid transferId, string candidate, string? mid, CancellationToken ct);

    /// <summary>Signalisiert "bereit zum Empfang".</summary>
    Task NotifyReadyAsync(Guid transferId, CancellationToken ct);

    /// <summary>Verlässt den Transfer-Raum.</summary>
    Task LeaveAsync(Guid transferId, CancellationToken ct);

    /// <summary>Trennt die Verbindung.</summary>
    Task DisconnectAsync();
}

/// <summary>Typ der Signaling-Nachricht.</summary>
public enum SignalingMessageKind
{
    RemoteDescription,
    RemoteCandidate,
    PeerJoined,
    PeerReady,
    PeerRejected,
    PeerLeft,
    RemoteError
}
