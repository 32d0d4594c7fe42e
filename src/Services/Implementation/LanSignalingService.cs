/*
 * Implements ISignalingService over a single LanWire TCP connection instead of a server. The
 * initiator connects with ConnectInitiatorAsync, then CreateTransferAsync sends an Offer and waits
 * up to 60 s for the Accept or Reject that OnWireMessage routes into a one-shot
 * TaskCompletionSource. The responder is built by CreateResponder from an already accepted offer
 * and answers JoinTransferAsync and ResolveCodeAsync from it. After that, SDP descriptions, ICE
 * candidates and ready notices travel as Signal messages in both directions and become
 * SignalingEventArgs. Wire messages are seen only after ConnectAsync or JoinTransferAsync calls
 * EnsureWireSubscribed, so the initiator must call ConnectAsync before CreateTransferAsync or the
 * decision never arrives and the call times out.
 */
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Implementación LAN directa de la señalización de transferencia: se conecta por TCP
/// al dispositivo y negocia la oferta/aceptación sin servidor. El intercambio SDP/ICE
/// va sobre el mismo pipe.
/// </summary>
public sealed class LanSignalingService : ISignalingService, IAsyncDisposable
{
    private readonly LanWire _wire;
    private readonly bool _isResponder;
    /// <summary>
    /// Set only for the responder; holds the join result of the offer it already accepted.
    /// </summary>
    private readonly TransferJoinResult? _knownJoin;
    private readonly string _senderName;
    private readonly string _senderUser;
    /// <summary>
    /// Not readonly: an initiator constructed with Guid.Empty takes the id from the metadata in
    /// CreateTransferAsync.
    /// </summary>
    private Guid _transferId;
    private EventHandler<SignalingEventArgs>? _handlers;
    /// <summary>
    /// Guards that OnWireMessage is attached to the wire at most once.
    /// </summary>
    private bool _wireSubscribed;
    private readonly object _lock = new();
    /// <summary>
    /// Holds events raised while no MessageReceived handler exists; RaiseMessage caps it at 200 and
    /// drops later events.
    /// </summary>
    private readonly Queue<SignalingEventArgs> _buffer = new();
    /// <summary>
    /// Completed by the first Accept or Reject only. RunContinuationsAsynchronously keeps the
    /// awaiting CreateTransferAsync from resuming inline inside OnWireMessage.
    /// </summary>
    private readonly TaskCompletionSource<LanMessage> _offerDecision =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private LanSignalingService(LanWire wire, bool isResponder, TransferJoinResult? knownJoin,
        Guid transferId, string senderName, string senderUser)
    {
        _wire = wire;
        _isResponder = isResponder;
        _knownJoin = knownJoin;
        _transferId = transferId;
        _senderName = senderName;
        _senderUser = senderUser;
    }

    /// <summary>Enviar: conectar por TCP al destinatario elegido.</summary>
    public static async Task<LanSignalingService> ConnectInitiatorAsync(string ipAddress,
        int tcpPort, Guid transferId, string senderName, string senderUser, CancellationToken ct)
    {
        var client = new System.Net.Sockets.TcpClient();
        try
        {
            // IPAddress.Parse throws on a malformed address, and that also lands in the catch and
            // is reported as an unreachable device.
            await client.ConnectAsync(System.Net.IPAddress.Parse(ipAddress), tcpPort, ct);
        }
        catch (Exception ex)
        {
            client.Dispose();
            AppLogger.Warn($"No se pudo conectar con {ipAddress}:{tcpPort}: {ex.Message}");
            AppLogger.Warn($"Pista LAN: el equipo {ipAddress} se descubrió por UDP pero no acepta TCP {tcpPort}. " +
                           "Revisa el firewall de Windows de ese equipo (debe permitir Drametia / TCP 47821) y, si sigue igual, " +
                           "desactiva el aislamiento de clientes WiFi ('client isolation' / 'red de invitados') en el router.");
            // The connect failure is kept as the InnerException.
            throw new InvalidOperationException(
                $"El dispositivo no está disponible en la red ({ipAddress}). " +
                "Revisa su firewall y la configuración de aislamiento WiFi del router.", ex);
        }
        var wire = new LanWire(client);
        // Reading starts immediately, but messages reach this object only once
        // EnsureWireSubscribed has attached OnWireMessage.
        wire.StartReadLoop();
        return new LanSignalingService(wire, isResponder: false, knownJoin: null, transferId, senderName, senderUser);
    }

    /// <summary>Recibir: ya tenemos el pipe y la oferta aceptada.</summary>
    internal static LanSignalingService CreateResponder(
        LanWire wire, TransferJoinResult knownJoin, string receiverName, string receiverUser)
    {
        // Starts reading on a wire that is already open; the transfer id is taken from the known
        // join.
        wire.StartReadLoop();
        return new LanSignalingService(wire, isResponder: true, knownJoin,
            knownJoin.TransferId, receiverName, receiverUser);
    }

    // ---------------- ISignalingService ----------------

    public bool IsConnected => _wire.IsConnected;
    public string? Pin { get; set; }  // pin de la transferencia.
    /// <summary>
    /// Adding a handler replays buffered events to it inside the same lock, so an event raised
    /// concurrently cannot overtake the replay.
    /// </summary>
    public event EventHandler<SignalingEventArgs>? MessageReceived
    {
        add
        {
            lock (_lock)
            {
                _handlers += value;
                FlushBufferLocked();
            }
        }
        remove { lock (_lock) { _handlers -= value; } }
    }
    public event EventHandler<bool>? ConnectionStateChanged;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Only the initiator requires an open wire here.
        if (!_isResponder && !_wire.IsConnected)
            throw new InvalidOperationException("La conexión LAN no está establecida.");
        EnsureWireSubscribed();
        await Task.CompletedTask;
    }

    public async Task<TransferCreatedResult> CreateTransferAsync(TransferMetadata metadata, CancellationToken ct)
    {
        if (_isResponder) throw new InvalidOperationException("El receptor no crea transferencias.");
        // A non-empty id supplied at construction is kept, and the metadata id is used only when
        // none was given.
        if (_transferId == Guid.Empty) _transferId = metadata.TransferId;

        // Enviar la Offer y esperar la respuesta del destinatario.
        AppLogger.Info($"[LAN-Signal] Enviando Offer ({metadata.Files.Count} archivos, {metadata.TotalBytes} bytes, Pin={(Pin is null ? "none" : "***")}).");
        await _wire.SendAsync(new LanMessage
        {
            Type = LanMessageType.Offer,
            Metadata = ToDto(metadata),
            DeviceName = _senderName,
            User = _senderUser,
            Pin = Pin
        }, ct);

        // Esperar decisión: aceptada, rechazada o timeout de 60 s.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 60-second deadline is linked to the caller's token, so either one cancels the wait.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        LanMessage resolved;
        try
        {
            // If the caller's own token cancels, the OperationCanceledException propagates
            // unchanged; only the 60-second deadline becomes a TimeoutException.
            resolved = await _offerDecision.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            AppLogger.Warn("[LAN-Signal] Timeout esperando respuesta del destinatario (60s).");
            throw new TimeoutException("El destinatario no respondió a tiempo.");
        }

        if (resolved.Type == LanMessageType.Reject)
        {
            // A Reject with a blank reason gets a default message, which becomes the exception
            // text.
            var reason = string.IsNullOrWhiteSpace(resolved.Reason) ? "El destinatario rechazó la transferencia." : resolved.Reason!;
            AppLogger.Warn("[LAN-Signal] Destinatario rechazó: " + reason);
            throw new InvalidOperationException(reason);
        }

        AppLogger.Info($"[LAN-Signal] Destinatario aceptó. Transferencia {_transferId} lista para P2P.");
        // Si aún no hay suscriptores, el evento queda en el búfer hasta que se suscriban.
        RaiseMessage(new SignalingEventArgs(SignalingMessageKind.PeerJoined, metadata.TransferId, null, null, null, null, null));
        // The returned id comes from the metadata, not from _transferId, and the two differ if a
        // different id was given at construction.
        return new TransferCreatedResult(metadata.TransferId, metadata.HumanCode);
    }

    public Task<TransferJoinResult> JoinTransferAsync(string humanCode, CancellationToken ct)
    {
        // Also subscribes to the wire, so the responder does not need to call ConnectAsync.
        if (!_isResponder || _knownJoin is null)
            throw new InvalidOperationException("Solo el receptor puede unirse a una transferencia LAN.");
        EnsureWireSubscribed();
        return Task.FromResult(_knownJoin);
    }

    public Task<TransferMetadata> ResolveCodeAsync(string humanCode, CancellationToken ct)
    {
        if (!_isResponder || _knownJoin is null)
            throw new InvalidOperationException("La señalización LAN no resuelve códigos por separado.");
        return Task.FromResult(_knownJoin.Metadata);
    }

    /// <summary>
    /// The transferId argument is not sent; the wire carries a single transfer, and the receiving
    /// side fills in its own id in RaiseMessage.
    /// </summary>
    public Task SendDescriptionAsync(Guid transferId, string sdp, string sdpType, CancellationToken ct)
        => _wire.SendAsync(new LanMessage
        {
            Type = LanMessageType.Signal,
            Signal = new SignalDto { Type = SignalType.Description, Sdp = sdp, SdpType = sdpType }
        }, ct);

    public Task SendCandidateAsync(Guid transferId, string candidate, string? mid, CancellationToken ct)
        => _wire.SendAsync(new LanMessage
        {
            Type = LanMessageType.Signal,
            Signal = new SignalDto { Type = SignalType.Candidate, Candidate = candidate, Mid = mid }
        }, ct);

    public Task NotifyReadyAsync(Guid transferId, CancellationToken ct)
        => _wire.SendAsync(new LanMessage
        {
            Type = LanMessageType.Signal,
            Signal = new SignalDto { Type = SignalType.Ready }
        }, ct);

    /// <summary>
    /// Leaving sends nothing on the wire.
    /// </summary>
    public Task LeaveAsync(Guid transferId, CancellationToken ct) => Task.CompletedTask;

    public Task DisconnectAsync()
    {
        _wire.MessageReceived -= OnWireMessage;
        return _wire.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Unlike DisconnectAsync, this does not detach OnWireMessage; both end by disposing the wire.
    /// </summary>
    public ValueTask DisposeAsync() => _wire.DisposeAsync();

    // ---------------- internos ----------------

    private void EnsureWireSubscribed()
    {
        lock (_lock)
        {
            // The check-and-set happens under the lock, so only one caller goes on to subscribe.
            if (_wireSubscribed) return;
            _wireSubscribed = true;
        }
        _wire.MessageReceived += OnWireMessage;
    }

    private void OnWireMessage(object? sender, LanMessage msg)
    {
        // All other message types are ignored. An Accept or Reject after the first has no effect,
        // because TrySetResult succeeds only once.
        switch (msg.Type)
        {
            case LanMessageType.Accept:
            case LanMessageType.Reject:
                _offerDecision.TrySetResult(msg);
                break;
            case LanMessageType.Signal when msg.Signal is not null:
                RaiseMessage(TranslateSignal(msg.Signal));
                break;
        }
    }

    /// <summary>
    /// Unknown signal types map to RemoteError. TransferId is left empty here, and RaiseMessage
    /// fills it in.
    /// </summary>
    private static SignalingEventArgs TranslateSignal(SignalDto dto)
    {
        var kind = dto.Type switch
        {
            SignalType.Description => SignalingMessageKind.RemoteDescription,
            SignalType.Candidate => SignalingMessageKind.RemoteCandidate,
            SignalType.Ready => SignalingMessageKind.PeerReady,
            SignalType.Reject => SignalingMessageKind.PeerRejected,
            SignalType.Leave => SignalingMessageKind.PeerLeft,
            _ => SignalingMessageKind.RemoteError
        };
        return new SignalingEventArgs(kind, Guid.Empty, dto.Sdp, dto.SdpType, dto.Candidate, dto.Mid, dto.Error);
    }

    private void RaiseMessage(SignalingEventArgs e)
    {
        // The event is stamped with this transfer's id only when it has none and the id is known.
        if (_transferId != Guid.Empty && e.TransferId == Guid.Empty)
            e = e with { TransferId = _transferId };   // los consumidores filtran por TransferId

        lock (_lock)
        {
            if (_handlers is null)
            {
                if (_buffer.Count < 200) _buffer.Enqueue(e);
                return;
            }
            // Each handler is called on its own, so one that throws does not stop the rest; all
            // handlers run while the lock is held.
            foreach (EventHandler<SignalingEventArgs> h in _handlers.GetInvocationList())
            {
                try { h(this, e); }
                catch (Exception ex) { AppLogger.Debug("Error en handler de señalización LAN: " + ex.Message); }
            }
        }
    }

    private void FlushBufferLocked()
    {
        // Called with _lock held from the MessageReceived add accessor; exceptions from handlers
        // are swallowed during the replay.
        while (_buffer.Count > 0 && _handlers is not null)
        {
            var e = _buffer.Dequeue();
            foreach (EventHandler<SignalingEventArgs> h in _handlers.GetInvocationList())
            {
                try { h(this, e); } catch { /* ignorado */ }
            }
        }
    }

    /// <summary>
    /// Only relative path, file name and size of each file go on the wire; FullPath is not copied.
    /// </summary>
    private static TransferMetadataDto ToDto(TransferMetadata metadata)
    {
        return new TransferMetadataDto
        {
            TransferId = metadata.TransferId,
            HumanCode = metadata.HumanCode,
            ChunkSizeBytes = metadata.ChunkSizeBytes,
            TotalBytes = metadata.TotalBytes,
            TotalChunks = metadata.TotalChunks,
            ProtocolVersion = metadata.ProtocolVersion,
            CreatedAtUtc = metadata.CreatedAtUtc,
            Files = metadata.Files.Select(f => new TransferFileDto
            {
                RelativePath = f.RelativePath,
                FileName = f.FileName,
                Size = f.Size
            }).ToList()
        };
    }
}
