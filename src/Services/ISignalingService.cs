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
/// Señalización P2P: habla con el servidor de signaling para el saludo WebRTC.
/// </summary>
public interface ISignalingService : IAsyncDisposable
{
    /// <summary>Indica si hay conexión con el servidor de signaling.</summary>
    bool IsConnected { get; }

    /// <summary>Se lanza al recibir un mensaje de señalización.</summary>
    event EventHandler<SignalingEventArgs>? MessageReceived;

    /// <summary>Se lanza cuando cambia el estado de la conexión.</summary>
    event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>Conecta con el servidor de signaling.</summary>
    Task ConnectAsync(CancellationToken ct);

    /// <summary>Crea una transferencia nueva y devuelve su id y su código.</summary>
    Task<TransferCreatedResult> CreateTransferAsync(TransferMetadata metadata, CancellationToken ct);

    /// <summary>Se une a una transferencia por su código.</summary>
    Task<TransferJoinResult> JoinTransferAsync(string humanCode, CancellationToken ct);

    /// <summary>Resuelve un código de transferencia (sin unirse).</summary>
    Task<TransferMetadata?> ResolveCodeAsync(string humanCode, CancellationToken ct);

    /// <summary>Envía una descripción SDP (offer/answer).</summary>
    Task SendDescriptionAsync(Guid transferId, string sdp, string sdpType, CancellationToken ct);

    /// <summary>Envía un candidato ICE.</summary>
    Task SendCandidateAsync(Guid transferId, string candidate, string? mid, CancellationToken ct);

    /// <summary>Avisa de que está listo para recibir.</summary>
    Task NotifyReadyAsync(Guid transferId, CancellationToken ct);

    /// <summary>Sale de la sala de la transferencia.</summary>
    Task LeaveAsync(Guid transferId, CancellationToken ct);

    /// <summary>Cierra la conexión.</summary>
    Task DisconnectAsync();
}

/// <summary>Tipo del mensaje de señalización.</summary>
public enum SignalingMessageKind
{
    /// <summary>
    /// New kinds go at the end so the numeric values of existing kinds do not shift.
    /// </summary>
    RemoteDescription,
    RemoteCandidate,
    /// <summary>
    /// FileTransferService acts only on this kind: it completes the per-transfer join wait that the
    /// sender blocks on before it creates the WebRTC session.
    /// </summary>
    PeerJoined,
    PeerReady,
    PeerRejected,
    PeerLeft,
    RemoteError
}
