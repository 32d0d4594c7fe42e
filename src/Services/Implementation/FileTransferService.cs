/*
 * Runs both ends of a multi-file transfer over a WebRTC data channel, using a signaling service to
 * meet the peer. StartSendAsync and StartReceiveAsync register the transfer and return a session,
 * then start RunSenderAsync or RunReceiverAsync in the background. Each run loop opens the
 * channel, exchanges a hello and resume list, and moves files in chunks. Each chunk is hashed and
 * acknowledged on its own, and the sender limits how many are unacknowledged at once. Each file is
 * then checked with a whole-file SHA-256 before the receiver renames its partial file.
 * Per-transfer state lives in concurrent dictionaries keyed by transfer ID, lost connections
 * trigger bounded reconnects, and verified chunks are persisted so later runs can skip them.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Orquesta el flujo completo de transferencia P2P (emisor y receptor).
///
/// Cada transferencia activa puede usar su propio servicio de señalización
/// (<see cref="_sessionSignaling"/>), que se registra al iniciarla y se libera al terminar.
/// </summary>
public sealed class FileTransferService : IFileTransferService
{
    /// <summary>
    /// Counts all connection attempts, including the first. With 3, a third
    /// ReconnectNeededException is rethrown and the run ends in the Error state.
    /// </summary>
    private const int MaxReconnectAttempts = 3;
    /// <summary>
    /// Upper bound on resend rounds for chunks the receiver rejected after the main send loop.
    /// Chunks still rejected after the last round fail the whole transfer.
    /// </summary>
    private const int MaxRetryPasses = 3;

    /// <summary>
    /// Tiempo máximo que se espera a que el DataChannel WebRTC abra tras intercambiar
    /// SDP/ICE. Si expira sin canal abierto se intenta una reconexión
    /// (<see cref="ReconnectNeededException"/>) hasta agotar <see cref="MaxReconnectAttempts"/>,
    /// y se muestra un error con mensaje real en vez de quedarse colgado indefinidamente
    /// ni finalizar con éxito falso.
    /// </summary>
    private const int NegotiationOpenTimeoutSeconds = 30;

    private readonly ISignalingService _signaling;
    private readonly IWebRtcTransportService _webrtc;
    private readonly IFileService _files;
    private readonly IHashService _hash;
    private readonly IResumeStateStore _stateStore;
    private readonly IHistoryStore _history;
    private readonly AppSettings _settings;

    /// <summary>
    /// One completion source per sending transfer, set when the signaling service reports
    /// PeerJoined. Once set, it stays completed, so later reconnect attempts in
    /// EstablishSenderConnectionAsync do not wait for a second join.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> _peerJoined = new();
    /// <summary>
    /// SignalingFor reads this map and falls back to the shared _signaling when a transfer has no
    /// entry. For that reason, the entry must be removed only after LeaveAsync has used it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ISignalingService> _sessionSignaling = new();
    /// <summary>
    /// Holds the current peer of each running transfer so that CancelFile, which runs outside the
    /// transfer loop, can send a control message. It is overwritten on each reconnect.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IWebRtcPeerSession> _activePeers = new();
    /// <summary>
    /// Used as a set of transfer IDs; the byte value is ignored. TryAdd rejects a second start of
    /// the same transfer in this service instance.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _activeTransfers = new();
    /// <summary>
    /// Read handles for sender files are keyed by full path with ordinal comparison. ReadChunkAsync
    /// opens them lazily and reuses them across chunks, and RunSenderAsync closes them when it
    /// ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, SafeFileHandle> _openHandles = new(StringComparer.Ordinal);
    /// <summary>
    /// A single timestamp shared by every session of this instance, so the throttle in
    /// PersistStateAsync applies across transfers and not per transfer.
    /// </summary>
    private DateTimeOffset _lastStatePersistUtc = DateTimeOffset.MinValue;

    public FileTransferService(
        ISignalingService signaling,
        IWebRtcTransportService webrtc,
        IFileService files,
        IHashService hash,
        IResumeStateStore stateStore,
        IHistoryStore history,
        AppSettings settings)
    {
        _signaling = signaling;
        _webrtc = webrtc;
        _files = files;
        _hash = hash;
        _stateStore = stateStore;
        _history = history;
        _settings = settings;

        // The shared signaling service is subscribed once, here. AttachSessionSignaling therefore
        // subscribes only services that differ from it, so no PeerJoined message is handled twice.
        _signaling.MessageReceived += OnSignalingMessage;
    }

    /// <summary>
    /// Raised by SetState after each state change, on whatever thread made the change, often a
    /// background transfer task.
    /// </summary>
    public event Action<TransferSession>? SessionStateChanged;

    /// <summary>
    /// Usa la conexión de señalización indicada (o la compartida si no se indica ninguna)
    /// para todas las operaciones de esta transferencia.
    /// </summary>
    public async Task<TransferSession> StartSendAsync(
        IReadOnlyList<TransferFileInfo> files,
        string? existingTransferId,
        CancellationToken ct,
        ISignalingService? signaling = null)
    {
        // Rejects an empty list before any state is registered. The later files[0] access depends
        // on this check.
        if (files.Count == 0) throw new ArgumentException("No hay archivos para enviar.", nameof(files));
        var effective = signaling ?? _signaling;

        // The chunk size comes from settings at start and is sent in the metadata, so both sides
        // use the same value. Example with 4 MiB chunks: a 10 MiB file needs ceil(2.5) = 3 chunks,
        // and a 0-byte file needs 0.
        var chunkSize = _settings.Transfer.ChunkSizeBytes;
        var totalBytes = files.Sum(f => f.Size);
        var totalChunks = files.Sum(f => (long)Math.Ceiling(Math.Max(0, f.Size) / (double)chunkSize));

        var metadata = new TransferMetadata
        {
            TransferId = Guid.NewGuid(),
            HumanCode = TransferCodeGenerator.Generate(),
            Files = files,
            TotalBytes = totalBytes,
            ChunkSizeBytes = chunkSize,
            TotalChunks = totalChunks,
            CreatedAtUtc = DateTimeOffset.UtcNow
        };

        // A new Guid makes a clash unlikely. The check still keeps the rule that each ID has at
        // most one live run.
        if (!_activeTransfers.TryAdd(metadata.TransferId, 0))
        {
            throw new InvalidOperationException("Ya hay una transferencia activa con ese identificador.");
        }

        // Registered before connecting, so the catch below and RunSenderAsync's finally can both
        // undo it through CleanupSessionSignaling.
        AttachSessionSignaling(metadata.TransferId, effective);

        var fileStates = files.Select((f, i) => new TransferFileState
        {
            FileIndex = i,
            RelativePath = f.RelativePath,
            FileName = f.FileName,
            TotalSize = f.Size
        }).ToList();

        var session = new TransferSession
        {
            Metadata = metadata,
            Direction = TransferDirection.Sending,
            Cts = new CancellationTokenSource(),
            FileStates = fileStates
        };

        // Progress is read by other threads, so writes go through session.Sync.
        lock (session.Sync)
        {
            session.Progress.TotalBytes = totalBytes;
            session.Progress.CurrentFile = files[0].FileName;
        }

        // The completion source exists before CreateTransferAsync runs. OnSignalingMessage only
        // completes existing entries, so a PeerJoined arriving right after registration is not
        // lost.
        _peerJoined.GetOrAdd(metadata.TransferId, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

        try
        {
            // The caller's token only covers connecting and registering. The background run uses
            // session.Cts, which Cancel controls.
            await effective.ConnectAsync(ct);
            await effective.CreateTransferAsync(metadata, ct);
        }
        catch
        {
            // Rolls back everything registered above, in reverse, so a failed start leaves no
            // entry that would block a retry or leak a subscription.
            _peerJoined.TryRemove(metadata.TransferId, out _);
            _activeTransfers.TryRemove(metadata.TransferId, out _);
            CleanupSessionSignaling(metadata.TransferId);
            throw;
        }
        // Set only after the transfer is registered on the signaling server, so WaitingForPeer
        // means a receiver can now join with the code.
        SetState(session, TransferState.WaitingForPeer);

        // Started without awaiting. The run reports its outcome through SessionStateChanged and
        // ErrorMessage, not through this method.
        _ = Task.Run(() => RunSenderAsync(session));

        return session;
    }

    public async Task<TransferSession> StartReceiveAsync(string humanCode, CancellationToken ct, ISignalingService? signaling = null, string? downloadDirectory = null)
    {
        // The code is checked only for being non-blank. JoinTransferAsync resolves it and supplies
        // the ID and metadata that every step below uses.
        if (string.IsNullOrWhiteSpace(humanCode)) throw new ArgumentException("Debe introducir un código.", nameof(humanCode));
        var effective = signaling ?? _signaling;

        await effective.ConnectAsync(ct);
        var joined = await effective.JoinTransferAsync(humanCode, ct);

        // Checked after joining because the transfer ID is only known once the code is resolved.
        if (!_activeTransfers.TryAdd(joined.TransferId, 0))
        {
            throw new InvalidOperationException("Ya se está recibiendo esta transferencia en esta ventana.");
        }
        AttachSessionSignaling(joined.TransferId, effective);

        IWebRtcPeerSession? peer = null;
        try
        {
            // The peer is created before the background task starts, and RunReceiverAsync reuses
            // it on its first attempt.
            peer = await _webrtc.CreateReceiverSessionAsync(joined.TransferId, ct, effective);
            // Loads any earlier progress for the same transfer ID, which allows resuming after a
            // restart.
            PersistedTransferState? existing = await _stateStore.LoadAsync(joined.TransferId, ct);
            // Chunk indices only map to the same byte ranges when the chunk size matches. For
            // example, state saved with 4 MiB chunks would point chunk 3 at 12 MiB, but with 8 MiB
            // chunks it would mean 24 MiB, so such state is dropped.
            if (existing is not null
                && (existing.ChunkSizeBytes != joined.Metadata.ChunkSizeBytes || existing.TotalBytes != joined.Metadata.TotalBytes))
            {
                // El emisor reintentó con un transferId anterior pero cambiaron los archivos: no confiar en el estado.
                existing = null;
            }

            var fileStates = joined.Metadata.Files.Select((f, i) =>
            {
                // Persisted files are matched by index, not by path. A file with no saved entry
                // starts with no verified chunks and not cancelled.
                var persistedFile = existing?.Files.FirstOrDefault(x => x.FileIndex == i);
                return new TransferFileState
                {
                    FileIndex = i,
                    RelativePath = f.RelativePath,
                    FileName = f.FileName,
                    TotalSize = f.Size,
                    VerifiedChunks = persistedFile?.VerifiedChunks ?? new HashSet<long>(),
                    Cancelled = persistedFile?.Cancelled ?? false
                };
            }).ToList();

            var session = new TransferSession
            {
                Metadata = joined.Metadata,
                Direction = TransferDirection.Receiving,
                Cts = new CancellationTokenSource(),
                FileStates = fileStates
            };

            lock (session.Sync)
            {
                session.Progress.TotalBytes = joined.Metadata.TotalBytes;
                // Bytes already verified in an earlier run count toward progress from the start,
                // so the progress bar resumes where it was.
                session.Progress.TransferredBytes = existing?.VerifiedBytes ?? 0L;
                session.Progress.CurrentFile = joined.Metadata.Files.FirstOrDefault()?.FileName ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(downloadDirectory))
            {
                // Made absolute now. ResolveDownloadDirectory later uses this value ahead of the
                // configured directory.
                session.DownloadDirectory = Path.GetFullPath(downloadDirectory);
            }

            // Not forced, so the write may be skipped if another persist happened within the
            // throttle interval.
            await PersistStateAsync(session);
            SetState(session, TransferState.WaitingForPeer);

            // The pre-created peer is handed over, so from here on RunReceiverAsync owns its
            // disposal.
            _ = Task.Run(() => RunReceiverAsync(session, peer));

            return session;
        }
        catch
        {
            // Covers failures after the peer was created, such as state loading. SafeDisposeAsync
            // accepts null when creation itself failed.
            await SafeDisposeAsync(peer);
            _activeTransfers.TryRemove(joined.TransferId, out _);
            CleanupSessionSignaling(joined.TransferId);
            throw;
        }
    }

    public async Task<TransferMetadata> ResolveCodeAsync(string humanCode, CancellationToken ct, ISignalingService? signaling = null)
    {
        if (string.IsNullOrWhiteSpace(humanCode)) throw new ArgumentException("Debe introducir un código.", nameof(humanCode));
        var effective = signaling ?? _signaling;

        await effective.ConnectAsync(ct);
        return await effective.ResolveCodeAsync(humanCode, ct);
    }

    public void Cancel(TransferSession session)
    {
        // Only signals the session token. The running loops notice it at their next
        // ThrowIfCancellationRequested or cancellable await, move to Cancelled and notify the
        // peer.
        try { session.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void CancelFile(TransferSession session, int fileIndex)
    {
        // Out-of-range indices and a null session are ignored rather than thrown, so the UI can
        // call this without checks.
        if (session is null || fileIndex < 0 || fileIndex >= session.FileStates.Count) return;

        lock (session.Sync)
        {
            var file = session.FileStates[fileIndex];
            // The check and the flag change share one lock, so the flag is set at most once and
            // never on a file whose chunks are all verified.
            if (file.Cancelled || IsFileComplete(file, session.Metadata.ChunkSizeBytes))
            {
                return;
            }
            file.Cancelled = true;
        }

        // Notificación best-effort al otro peer: si el canal de control no está abierto o falla el
        // envío, el otro lado se enterará cuando su propio envío/recepción del archivo falle.
        if (_activePeers.TryGetValue(session.Metadata.TransferId, out var peer) && peer is not null)
        {
            // The message is sent outside the lock so that a slow or failing send does not block
            // progress updates, which use the same lock.
            try
            {
                peer.SendControl(ControlCodec.Serialize(new ControlFileCancel
                {
                    FileIndex = fileIndex,
                    Reason = "cancelado por el usuario"
                }));
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"No se pudo notificar la cancelación del archivo {fileIndex}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Comprueba si un archivo ya está completamente recibido y verificado (todos sus chunks).
    /// Se usa para ignorar una cancelación pedida por el usuario cuando el archivo ya
    /// alcanzó el 100%: conceptualmente ya no hay nada que cancelar.
    /// </summary>
    private static bool IsFileComplete(TransferFileState file, long chunkSize)
    {
        // Adds up the real length of each verified chunk, with the last chunk shortened. Example:
        // TotalSize 10, chunkSize 4, chunks {0,1,2} gives 4 + 4 + 2 = 10, so the file is complete.
        // Indices starting at or past the end add nothing.
        long verished = 0;
        foreach (var chunkIndex in file.VerifiedChunks)
        {
            var chunkStart = chunkIndex * chunkSize;
            if (chunkStart >= file.TotalSize) continue;
            verished += Math.Min(chunkSize, file.TotalSize - chunkStart);
        }
        return verished >= file.TotalSize;
    }

    private void OnSignalingMessage(object? sender, SignalingEventArgs e)
    {
        // Only PeerJoined for a transfer waiting in _peerJoined matters. TrySetResult makes
        // repeated joins harmless.
        if (e.Kind == SignalingMessageKind.PeerJoined && _peerJoined.TryGetValue(e.TransferId, out var tcs))
        {
            tcs.TrySetResult();
        }
    }

    /// <summary>
    /// Registra el servicio de señalización que usa este servicio de transferencia
    /// (propio de la sesión o compartido) para la sesión indicada y, si es propio,
    /// se suscribe a sus eventos.
    /// </summary>
    private void AttachSessionSignaling(Guid transferId, ISignalingService effective)
    {
        // Replaces any earlier entry for the same ID. Callers register each ID once, guarded by
        // _activeTransfers.
        _sessionSignaling[transferId] = effective;
        if (!ReferenceEquals(effective, _signaling))
        {
            effective.MessageReceived += OnSignalingMessage;
        }
    }

    /// <summary>
    /// Looked up again on each use, so reconnect and cleanup code reach the same service that
    /// started the transfer.
    /// </summary>
    private ISignalingService SignalingFor(Guid transferId) =>
        _sessionSignaling.TryGetValue(transferId, out var svc) ? svc : _signaling;

    private void CleanupSessionSignaling(Guid transferId)
    {
        // If the entry is already gone, it returns at once, so cleanup can run more than once for
        // the same ID.
        if (!_sessionSignaling.TryRemove(transferId, out var svc)) return;
        // The shared service keeps its constructor subscription and is never disposed here.
        if (ReferenceEquals(svc, _signaling)) return;

        svc.MessageReceived -= OnSignalingMessage;
        if (svc is IAsyncDisposable d)
        {
            // Disposal is started but not awaited. The catch only sees exceptions thrown before
            // the first await, and later failures are not observed.
            try { _ = d.DisposeAsync().AsTask(); } catch (Exception ex) { AppLogger.Debug("No se pudo liberar la señalización de la sesión: " + ex.Message); }
        }
    }

    #region Emisor

    private async Task RunSenderAsync(TransferSession session)
    {
        var metadata = session.Metadata;
        IWebRtcPeerSession? peer = null;

        try
        {
            try
            {
                // Counts attempts across reconnects. Each ReconnectNeededException from
                // connecting, the handshake or sending restarts the whole sequence with a new
                // peer.
                int attempt = 0;

                while (true)
                {
                    attempt++;

                    try
                    {
                        peer = await EstablishSenderConnectionAsync(session, attempt, session.Cts.Token);

                        // The handshake must finish before sending, because its resume list
                        // decides which chunks to skip.
                        var resume = await SenderHandshakeAsync(session, peer, session.Cts.Token);
                        // Created per peer, so each reconnect has its own loss signal.
                        var peerLost = CreatePeerLostSignal(peer, session);

                        await SendAllFilesAsync(session, peer, resume, peerLost, session.Cts.Token);

                        // State is written directly, without the lock or event. SetState below
                        // then raises the Completed event after the history entry is written.
                        session.State = TransferState.Completed;

                        await RecordHistoryAsync(session);
                        SetState(session, TransferState.Completed);
                        break;
                    }
                    catch (ReconnectNeededException)
                    {
                        // On the last allowed attempt the exception goes to the general catch
                        // below and the session ends in Error with its message.
                        if (attempt >= MaxReconnectAttempts) throw;
                        AppLogger.Warn($"Conexión perdida en envío (intento {attempt}). Reconectando...");
                        // The failed peer is disposed and cleared before the next attempt, so the
                        // finally block does not dispose it twice.
                        await SafeDisposeAsync(peer);
                        peer = null;
                        SetState(session, TransferState.Reconnecting);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached both by a local Cancel and by a ControlCancel or ControlError from the
                // receiver, since both cancel session.Cts.
                SetState(session, TransferState.Cancelled);
                await TryNotifyPeerAsync(peer, "cancel");
            }
            catch (Exception error)
            {
                AppLogger.Error("Error durante el envío.", error);
                // ErrorMessage is set under the lock before the Error event, so listeners see the
                // message.
                lock (session.Sync) { session.ErrorMessage = error.Message; }
                SetState(session, TransferState.Error);
                await TryNotifyPeerAsync(peer, "error");
            }
        }
        finally
        {
            // Runs on every outcome. After a failed last attempt, peer may already be disposed or
            // null, and SafeDisposeAsync handles both.
            await SafeDisposeAsync(peer);
            foreach (var file in metadata.Files)
            {
                // Closes only the handles opened for this transfer's file paths. Handles opened by
                // another transfer for the same path are under the same key.
                if (_openHandles.TryRemove(file.FullPath, out var handle)) handle.Dispose();
            }
            _peerJoined.TryRemove(metadata.TransferId, out _);
            _activePeers.TryRemove(metadata.TransferId, out _);
            _activeTransfers.TryRemove(metadata.TransferId, out _);
            // Resume state is deleted only on success, so cancelled or failed sends keep it.
            if (session.State == TransferState.Completed)
            {
                _stateStore.Delete(metadata.TransferId);
            }
            // Leave is called before CleanupSessionSignaling because SignalingFor needs the map
            // entry. It uses CancellationToken.None so it still runs after cancellation.
            await SignalingFor(metadata.TransferId).LeaveAsync(metadata.TransferId, CancellationToken.None);
            CleanupSessionSignaling(metadata.TransferId);
        }
    }

    private async Task<IWebRtcPeerSession> EstablishSenderConnectionAsync(TransferSession session, int attempt, CancellationToken ct)
    {
        var effective = SignalingFor(session.Metadata.TransferId);

        AppLogger.Info($"[LAN-P2P] Estableciendo conexión WebRTC (intento {attempt}/{MaxReconnectAttempts}).");
        // Captured before ConnectAsync, so it shows whether the connection had dropped since the
        // last attempt.
        bool reusingSignaling = effective.IsConnected;
        await effective.ConnectAsync(ct);

        // A dropped and reconnected signaling session may not know the transfer any more. On the
        // first attempt, StartSendAsync has already registered it.
        if (attempt > 1 && !reusingSignaling)
        {
            // El signaling se había caído y se ha reconectado: se vuelve a registrar la transferencia.
            await effective.CreateTransferAsync(session.Metadata, ct);
        }

        // GetOrAdd returns the entry created in StartSendAsync. After the first join it is already
        // completed and the wait returns at once.
        var peerJoined = _peerJoined.GetOrAdd(session.Metadata.TransferId, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        var timeout = TimeSpan.FromSeconds(_settings.Transfer.PeerTimeoutSeconds);
        // On timeout, WaitAsync throws TimeoutException. That is not a ReconnectNeededException,
        // so the run ends in Error instead of retrying.
        await peerJoined.Task.WaitAsync(timeout, ct);

        SetState(session, TransferState.Negotiating);
        var peer = await _webrtc.CreateSenderSessionAsync(session.Metadata.TransferId, ct, effective);
        // Published before the channel opens, so CancelFile can reach the newest peer. Failed
        // peers are replaced on the next attempt.
        _activePeers[session.Metadata.TransferId] = peer;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A linked source, so a user cancel and the 30-second open limit both stop the wait.
            // The catch tells the two apart through ct.
            cts.CancelAfter(TimeSpan.FromSeconds(NegotiationOpenTimeoutSeconds));
            await peer.WaitUntilOpenAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            await peer.DisposeAsync();
            // A cancel from the caller stays a cancel. Only the timeout becomes a reconnect
            // request.
            if (ct.IsCancellationRequested) throw;
            throw new ReconnectNeededException("No se pudo abrir el canal WebRTC a tiempo.");
        }
        catch (Exception ex)
        {
            await peer.DisposeAsync();
            throw new ReconnectNeededException("No se pudo establecer la conexión WebRTC: " + ex.Message);
        }

        session.ConnectionKind = peer.ConnectionKind;
        // Relay and direct connections show as different states, so the UI can tell which path the
        // data takes.
        SetState(session, peer.ConnectionKind == TransferConnectionKind.Relay ? TransferState.ConnectedRelay : TransferState.ConnectedP2P);
        return peer;
    }

    private async Task<ControlResume> SenderHandshakeAsync(TransferSession session, IWebRtcPeerSession peer, CancellationToken ct)
    {
        // Two separate signals: the sender needs both the acknowledgment and the resume list, and
        // they may arrive in either order.
        var helloAck = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var resume = new TaskCompletionSource<ControlResume>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Handler(string json)
        {
            ControlMessage? msg = ControlCodec.Deserialize(json);

            switch (msg)
            {
                // An acknowledgment with any other version is ignored, so the wait runs into the
                // timeout.
                case ControlHelloAck ack when ack.Version == 1:
                    helloAck.TrySetResult();
                    break;
                case ControlResume resumeMsg:
                    resume.TrySetResult(resumeMsg);
                    break;
                // A cancel from the receiver during the handshake cancels the session token. That
                // ends the waits below with OperationCanceledException, which is passed on
                // unchanged because ct is now cancelled.
                case ControlCancel:
                    session.Cts.Cancel();
                    break;
            }
        }

        // Subscribed before sending the hello, so a fast reply cannot arrive with no handler
        // attached.
        peer.ControlReceived += Handler;
        try
        {
            // The transfer ID is sent in Guid "N" format, 32 hex digits with no hyphens.
            peer.SendControl(ControlCodec.Serialize(new ControlHello { Role = "sender", TransferId = session.Metadata.TransferId.ToString("N"), Version = 1 }));

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(_settings.Transfer.PeerTimeoutSeconds));

            var helloAckTask = helloAck.Task.WaitAsync(timeoutCts.Token);
            var resumeTask = resume.Task.WaitAsync(timeoutCts.Token);
            // Both must finish within one shared PeerTimeoutSeconds window. A timeout on either
            // ends the wait.
            await Task.WhenAll(helloAckTask, resumeTask);

            // The resume task has already completed here, so this only returns its value.
            return await resume.Task;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal timeout becomes a TimeoutException. A caller cancel keeps
            // propagating as OperationCanceledException and leads to the Cancelled state.
            throw new TimeoutException("El receptor no respondió a tiempo.");
        }
        finally
        {
            peer.ControlReceived -= Handler;
        }
    }

    private async Task SendAllFilesAsync(TransferSession session, IWebRtcPeerSession peer, ControlResume resume, Task peerLost, CancellationToken ct)
    {
        var metadata = session.Metadata;
        long chunkSize = metadata.ChunkSizeBytes;
        // Window size in chunks. Example: a 16 MiB window with 4 MiB chunks gives 4 slots. A
        // window smaller than one chunk would give 0, so at least one slot is kept.
        int windowSlots = Math.Max(1, (int)(_settings.Transfer.SendWindowBytes / chunkSize));

        // Chunks the receiver reported as verified are skipped, and their bytes count as already
        // transferred.
        var verifiedMap = BuildVerifiedMap(resume, metadata);
        long alreadyVerifiedBytes = ComputeVerifiedBytes(verifiedMap, metadata);
        lock (session.Sync)
        {
            session.Progress.TransferredBytes = alreadyVerifiedBytes;
            session.Progress.TotalBytes = metadata.TotalBytes;

            // Cancellations reported in the resume list are copied to local file states, so those
            // files are neither sent nor hashed.
            foreach (var rf in resume.Files)
            {
                if (rf.Cancelled && rf.FileIndex >= 0 && rf.FileIndex < session.FileStates.Count)
                {
                    session.FileStates[rf.FileIndex].Cancelled = true;
                }
            }
        }

        // Each slot is one sent chunk that has not yet been acknowledged. SendChunkAsync takes a
        // slot, and each ChunkAck gives one back.
        var flow = new SemaphoreSlim(windowSlots, windowSlots);
        try
        {
            // Shared by the ack handler and the send loop. pending maps sequence numbers to chunk
            // details for resends; results holds the latest verdict per sequence; ackWaiters lets
            // retry rounds await a single ack; outstanding with drainSignal tells when every sent
            // chunk has an answer.
            var pending = new ConcurrentDictionary<long, PendingChunk>();
            var results = new ConcurrentDictionary<long, bool>();
            var ackWaiters = new ConcurrentDictionary<long, TaskCompletionSource<bool>>();
            var drainSignal = new SemaphoreSlim(0, int.MaxValue);
            var outstanding = new Counter();

            void HandleControl(string json)
            {
                ControlMessage? msg = ControlCodec.Deserialize(json);

                switch (msg)
                {
                    case ControlChunkAck ack:
                        // Every ack frees a slot, whether it is a success or a failure, so
                        // rejected chunks never shrink the window.
                        flow.Release();
                        PendingChunk pendingChunk = default;
                        if (ack.Ok && pending.TryGetValue(ack.Seq, out pendingChunk))
                        {
                            // A chunk acknowledged twice, for example after a resend, adds its
                            // bytes to progress only once.
                            bool wasVerified = results.TryGetValue(ack.Seq, out var prev) && prev;
                            results[ack.Seq] = true;
                            if (!wasVerified)
                            {
                                lock (session.Sync)
                                {
                                    session.Progress.TransferredBytes += pendingChunk.ChunkBytes;
                                    session.Progress.CurrentFile = metadata.Files[pendingChunk.FileIndex].FileName;
                                    // El chunk está verificado en el receptor: es reanudable aunque
                                    // después el hash final del archivo entero no coincida.
                                    session.FileStates[pendingChunk.FileIndex].VerifiedChunks.Add(pendingChunk.ChunkIndex);
                                }
                            }
                        }
                        else
                        {
                            // A failed ack, or one whose sequence is unknown, marks the chunk for
                            // the retry rounds. Chunks of a cancelled file are also marked here
                            // but are filtered out later.
                            results[ack.Seq] = false;
                        }

                        if (ackWaiters.TryGetValue(ack.Seq, out var ackTcs))
                        {
                            ackTcs.TrySetResult(ack.Ok);
                        }

                        // The drain semaphore is released each time the count reaches zero.
                        // DrainAsync checks the count again after each release.
                        if (Interlocked.Decrement(ref outstanding.Value) == 0)
                        {
                            drainSignal.Release();
                        }
                        break;
                    case ControlFileCancel cancel:
                        // El receptor abandona este archivo: seguimos enviando los
                        // demás, pero marcamos éste como cancelado localmente.
                        lock (session.Sync)
                        {
                            // The send loop checks this flag before each chunk, so the rest of the
                            // file is skipped.
                            session.FileStates[cancel.FileIndex].Cancelled = true;
                        }
                        break;
                    case ControlCancel:
                        session.Cts.Cancel();
                        break;
                    case ControlError err:
                        AppLogger.Error($"El receptor reportó un error: {err.Code} {err.Message}", null);
                        session.Cts.Cancel();
                        break;
                }
            }

            // Removed in the finally below, so handlers from an earlier attempt do not pile up on
            // a reused peer.
            peer.ControlReceived += HandleControl;
            try
            {
                SetState(session, TransferState.Transferring);

                // Sequence numbers run across all files in one attempt and start at 0 again after
                // a reconnect.
                long sequence = 0;
                for (int fileIndex = 0; fileIndex < metadata.Files.Count; fileIndex++)
                {
                    var file = metadata.Files[fileIndex];
                    // A file missing from the resume list has nothing verified and is sent in
                    // full.
                    var verified = verifiedMap.GetValueOrDefault(fileIndex) ?? new HashSet<long>();

                    long remaining = file.Size;
                    long offset = 0;
                    long chunkIndex = 0;
                    while (remaining > 0)
                    {
                        ct.ThrowIfCancellationRequested();

                        // Checked before each chunk, so a cancel stops the file at the next chunk
                        // boundary and the other files continue.
                        if (IsFileCancelled(session, fileIndex)) break;

                        // All chunks are full size except the last. Example: a 10 MiB file with 4
                        // MiB chunks sends 4, 4 and 2 MiB.
                        int chunkBytes = (int)Math.Min(chunkSize, remaining);

                        // Si este trozo ya se envió y verificó en la sesión anterior (chunk
                        // reanudable), se saltan sus bytes en el bucle: avanza sólo el puntero
                        // de lectura, sin reenviarlo ni consumir hueco de ventana.
                        if (!verified.Contains(chunkIndex))
                        {
                            // Skipped chunks use no sequence number, so sequence numbers stay
                            // dense over the chunks actually sent.
                            var seq = sequence++;
                            var pendingToSend = new PendingChunk(seq, fileIndex, chunkIndex, chunkBytes, file.FullPath, offset);

                            // Waits here while the window is full, so the loop keeps pace with the
                            // receiver's acks.
                            await SendChunkAsync(session, peer, flow, pending, ackWaiters, outstanding, drainSignal, pendingToSend, peerLost, ct);
                        }

                        remaining -= chunkBytes;
                        offset += chunkBytes;
                        chunkIndex++;
                    }
                }

                // All first-round acks must arrive before resends, so results is complete when the
                // failures are collected.
                await DrainAsync(outstanding, drainSignal, peerLost, ct);

                for (int pass = 0; pass < MaxRetryPasses; pass++)
                {
                    // Failures of cancelled files are excluded, because the receiver rejects those
                    // chunks on purpose.
                    var failed = results
                        .Where(kv => !kv.Value && !IsFileCancelled(session, pending[kv.Key].FileIndex))
                        .Select(kv => pending[kv.Key])
                        .ToList();
                    if (failed.Count == 0) break;

                    AppLogger.Warn($"Reenviando {failed.Count} chunk(s) con hash fallido (pasada {pass + 1}).");

                    foreach (var chunk in failed)
                    {
                        // A resend reuses the same sequence number. SendChunkAsync replaces its
                        // pending entry and ack waiter, so the lookup below gets the new waiter.
                        await SendChunkAsync(session, peer, flow, pending, ackWaiters, outstanding, drainSignal, chunk, peerLost, ct);

                        var waiter = ackWaiters[chunk.Seq];
                        // Resends are sent and confirmed one at a time, not through the window.
                        bool verified = await waiter.Task.WaitAsync(ct);
                        results[chunk.Seq] = verified;

                        if (!verified)
                        {
                            AppLogger.Warn($"Chunk {chunk.Seq} sigue fallando la verificación.");
                        }
                    }
                }

                // Any non-cancelled chunk still rejected after all rounds fails the transfer. The
                // exception ends the run in Error, not in a reconnect.
                if (results.Any(kv => !kv.Value && !IsFileCancelled(session, pending[kv.Key].FileIndex)))
                {
                    throw new InvalidOperationException("Chunks con hash inválido tras los reintentos.");
                }

                // Reached only when every non-cancelled chunk is verified. Each file's whole-file
                // hash is then checked one by one.
                SetState(session, TransferState.Verifying);

                for (int fileIndex = 0; fileIndex < metadata.Files.Count; fileIndex++)
                {
                    if (IsFileCancelled(session, fileIndex)) continue;

                    var file = metadata.Files[fileIndex];
                    ct.ThrowIfCancellationRequested();

                    // The hash is computed from the source file on disk now. If the file changed
                    // after its chunks were sent, the receiver's check fails.
                    var hashHex = await HashFileAsync(file.FullPath, ct);

                    var fileAck = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    void AckHandler(string json)
                    {
                        if (ControlCodec.Deserialize(json) is ControlFileAck ack)
                        {
                            fileAck.TrySetResult(ack.Ok);
                        }
                    }

                    // Subscribed before sending ControlFileComplete, so the receiver's FileAck
                    // cannot arrive while no handler is attached.
                    peer.ControlReceived += AckHandler;
                    try
                    {
                        peer.SendControl(ControlCodec.Serialize(new ControlFileComplete
                        {
                            FileIndex = fileIndex,
                            FinalHash = hashHex
                        }));

                        // There is no timeout here. The wait ends on the ack, on a cancel, or
                        // through HandleControl's cancel on ControlCancel or ControlError.
                        bool fileOk = await fileAck.Task.WaitAsync(ct);
                        if (!fileOk)
                        {
                            throw new InvalidOperationException($"El receptor rechazó el archivo '{file.FileName}' (integridad).");
                        }
                    }
                    finally
                    {
                        peer.ControlReceived -= AckHandler;
                    }
                }

                // Sent only after every file is acknowledged. It ends the receiver's loop, which
                // then marks its side Completed.
                peer.SendControl(ControlCodec.Serialize(new ControlTransferComplete()));
            }
            finally
            {
                // Unsubscribed before the semaphore is disposed in the outer finally, so no late
                // ack calls Release on a disposed semaphore through this handler.
                peer.ControlReceived -= HandleControl;
            }
        }
        finally
        {
            flow.Dispose();
        }
    }

    private async Task SendChunkAsync(
        TransferSession session,
        IWebRtcPeerSession peer,
        SemaphoreSlim flow,
        ConcurrentDictionary<long, PendingChunk> pending,
        ConcurrentDictionary<long, TaskCompletionSource<bool>> ackWaiters,
        Counter outstanding,
        SemaphoreSlim drainSignal,
        PendingChunk chunk,
        Task peerLost,
        CancellationToken ct)
    {
        // Si el peer se pierde mientras esperamos por un hueco de ventana liberado por un
        // ChunkAck que nunca va a llegar, hay que salir de esa espera: si no, el bucle de
        // envío se quedaría colgado para siempre.
        var slotTask = flow.WaitAsync(ct);
        // A lost peer means no more acks, so a full window would never free up. Racing the slot
        // wait against peerLost avoids that hang.
        if (await Task.WhenAny(slotTask, peerLost) == peerLost)
        {
            throw new ReconnectNeededException();
        }
        // Surfaces a cancellation of the slot wait as OperationCanceledException.
        await slotTask;

        try
        {
            // Recorded before any bytes go out, so an ack that arrives quickly always finds the
            // chunk and its waiter.
            pending[chunk.Seq] = chunk;
            ackWaiters[chunk.Seq] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Interlocked.Increment(ref outstanding.Value);

            int frameSize = _settings.Transfer.FragmentSizeBytes;
            // Each data frame has room for the payload after its 21 leading bytes.
            int payloadMax = frameSize - 21;

            // Rent may return a larger array. Only the first ChunkBytes bytes are read, hashed and
            // sent.
            var rented = ArrayPool<byte>.Shared.Rent((int)chunk.ChunkBytes);
            try
            {
                int read = await ReadChunkAsync(chunk.FilePath, chunk.ChunkOffset, rented.AsMemory(0, (int)chunk.ChunkBytes), ct);

                // The hash covers only the bytes actually read. If the file is now shorter, read
                // and the reported ChunkBytes follow the shorter length.
                string chunkHash = _hash.ComputeHex(rented.AsSpan(0, read));
                // Example: 1,000,000 bytes with 16,363-byte payloads gives ceil(61.11) = 62
                // fragments, the last holding 1,857 bytes.
                int fragmentCount = (int)Math.Ceiling(read / (double)payloadMax);

                peer.SendControl(ControlCodec.Serialize(new ControlChunkBegin
                {
                    Seq = chunk.Seq,
                    FileIndex = chunk.FileIndex,
                    ChunkIndex = chunk.ChunkIndex,
                    ChunkBytes = read,
                    ChunkHash = chunkHash,
                    FragmentCount = fragmentCount
                }));

                int fragIndex = 0;
                // Fragments are numbered from 0 in send order. The receiver writes them in arrival
                // order at the position set by ChunkBegin.
                for (int offset = 0; offset < read; offset += payloadMax)
                {
                    int payloadLength = Math.Min(payloadMax, read - offset);
                    var frame = DataFrameCodec.BuildData(chunk.FileIndex, chunk.ChunkIndex, fragIndex, rented.AsSpan(offset, payloadLength));
                    peer.SendBinary(frame);
                    fragIndex++;
                }

                peer.SendControl(ControlCodec.Serialize(new ControlChunkEnd
                {
                    Seq = chunk.Seq,
                    FileIndex = chunk.FileIndex,
                    ChunkIndex = chunk.ChunkIndex
                }));
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
        catch (Exception ex)
        {
            // Undoes this chunk's bookkeeping so DrainAsync does not wait for an ack that will
            // never come, and the window slot is returned.
            Interlocked.Decrement(ref outstanding.Value);
            pending.TryRemove(chunk.Seq, out _);
            ackWaiters.TryRemove(chunk.Seq, out _);
            flow.Release();

            // Cancellation and reconnect requests pass through unchanged. Any other send or read
            // failure becomes a reconnect request, so an I/O error also restarts the connection.
            if (ex is OperationCanceledException or ReconnectNeededException) throw;
            throw new ReconnectNeededException("Error enviando chunk: " + ex.Message);
        }
    }

    private async Task<int> ReadChunkAsync(string path, long offset, Memory<byte> buffer, CancellationToken ct)
    {
        // FileShare.ReadWrite and Delete let other processes keep using the file while it is being
        // sent.
        var handle = _openHandles.GetOrAdd(path, p => File.OpenHandle(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        // Positional reads with RandomAccess do not move a shared file pointer, so one handle can
        // serve any chunk offset.
        return await RandomAccess.ReadAsync(handle, buffer, offset, ct);
    }

    #endregion

    #region Receptor

    private async Task RunReceiverAsync(TransferSession session, IWebRtcPeerSession? initialPeer = null)
    {
        var ct = session.Cts.Token;
        var metadata = session.Metadata;
        IWebRtcPeerSession? peer = null;

        try
        {
            try
            {
                int attempt = 0;

                while (true)
                {
                    attempt++;

                    try
                    {
                        // Solo en el primer intento se reutiliza el peer pre-creado por StartReceiveAsync.
                        peer = await EstablishReceiverConnectionAsync(session, ct, attempt == 1 ? initialPeer : null);
                        // Created per attempt, after the new peer is open.
                        var peerLost = CreatePeerLostSignal(peer, session);

                        // A normal return counts as success: the history entry is written and the
                        // session moves to Completed.
                        await ReceiveAllAsync(session, peer, peerLost, ct);

                        await RecordHistoryAsync(session);
                        SetState(session, TransferState.Completed);
                        break;
                    }
                    catch (ReconnectNeededException)
                    {
                        // As in the sender, three attempts in total, then the error ends the run
                        // in Error.
                        if (attempt >= MaxReconnectAttempts) throw;
                        AppLogger.Warn($"Conexión perdida en recepción (intento {attempt}). Reconectando...");
                        await SafeDisposeAsync(peer);
                        peer = null;
                        SetState(session, TransferState.Reconnecting);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                SetState(session, TransferState.Cancelled);
                await TryNotifyPeerAsync(peer, "cancel");
            }
            catch (Exception error)
            {
                AppLogger.Error("Error durante la recepción.", error);
                lock (session.Sync) { session.ErrorMessage = error.Message; }
                SetState(session, TransferState.Error);
                await TryNotifyPeerAsync(peer, "error");
            }
        }
        finally
        {
            await SafeDisposeAsync(peer);
            // Successful transfers drop their resume state. Any other outcome forces a write that
            // ignores the throttle, so the verified chunks survive for a later resume.
            if (session.State == TransferState.Completed)
            {
                _stateStore.Delete(metadata.TransferId);
            }
            else
            {
                await PersistStateAsync(session, force: true);
            }
            _activePeers.TryRemove(metadata.TransferId, out _);
            _activeTransfers.TryRemove(metadata.TransferId, out _);
            await SignalingFor(metadata.TransferId).LeaveAsync(metadata.TransferId, CancellationToken.None);
            CleanupSessionSignaling(metadata.TransferId);
        }
    }

    private async Task<IWebRtcPeerSession> EstablishReceiverConnectionAsync(TransferSession session, CancellationToken ct, IWebRtcPeerSession? preCreatedPeer = null)
    {
        var effective = SignalingFor(session.Metadata.TransferId);
        // No peer-joined wait is needed here, because this side joined by code in
        // StartReceiveAsync.
        await effective.ConnectAsync(ct);

        SetState(session, TransferState.Negotiating);
        // Only the first attempt gets a pre-created peer. Later attempts create a fresh one with
        // the same signaling service.
        var peer = preCreatedPeer ?? await _webrtc.CreateReceiverSessionAsync(session.Metadata.TransferId, ct, effective);
        _activePeers[session.Metadata.TransferId] = peer;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(NegotiationOpenTimeoutSeconds));
            await peer.WaitUntilOpenAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            await peer.DisposeAsync();
            if (ct.IsCancellationRequested) throw;
            throw new ReconnectNeededException("No se pudo abrir el canal WebRTC a tiempo.");
        }
        catch (Exception ex)
        {
            await peer.DisposeAsync();
            throw new ReconnectNeededException("No se pudo establecer la conexión WebRTC: " + ex.Message);
        }

        session.ConnectionKind = peer.ConnectionKind;
        SetState(session, peer.ConnectionKind == TransferConnectionKind.Relay ? TransferState.ConnectedRelay : TransferState.ConnectedP2P);
        return peer;
    }

    /// <summary>
    /// Tells ReceiveAllAsync whether to keep reading or stop after ControlTransferComplete.
    /// </summary>
    private enum ReceiverControlResult { Continue, Completed }

    /// <summary>
    /// Everything needed to read and resend one chunk. The sequence number ties acks back to it.
    /// </summary>
    private readonly record struct PendingChunk(
        long Seq,
        int FileIndex,
        long ChunkIndex,
        long ChunkBytes,
        string FilePath,
        long ChunkOffset);

    /// <summary>
    /// Una entrada de la cola de eventos del receptor: o bien un mensaje de
    /// control JSON deserializado, o bien los bytes crudos de un fragmento
    /// binario (cabecera + payload). Se procesan al desencolar, en el bucle
    /// principal de <see cref="ReceiveAllAsync"/>.
    /// </summary>
    private sealed record ReceiverEvent(bool IsControl, ControlMessage? Control, byte[]? Data);

    /// <summary>
    /// Async methods cannot take ref parameters, so the outstanding count is a field on a shared
    /// object that Interlocked and Volatile can work on.
    /// </summary>
    private sealed class Counter
    {
        public int Value;
    }

    /// <summary>
    /// Estado mutable por chunk que el receptor va actualizando al procesar su
    /// secuencia (ChunkBegin → fragmentos binarios → ChunkEnd).
    /// </summary>
    private sealed class ReceiverContext
    {
        /// <summary>
        /// -1 matches no real file or chunk, so a data frame arriving before any ChunkBegin fails
        /// the context check in ProcessDataFrameAsync.
        /// </summary>
        public int FileIndex = -1;
        public long ChunkIndex = -1;
        public string ExpectedHash = string.Empty;
        public long ChunkBytes;
        /// <summary>
        /// The open partial file. It stays open across chunks of the same file and is replaced when
        /// a chunk of another file begins.
        /// </summary>
        public FileStream? Stream;
        public string? StreamPath;
        public IncrementalHashSession? Hash;
        /// <summary>
        /// Set for chunks of cancelled files. Data frames are then dropped, and ChunkEnd replies
        /// with a failed ack and clears the flag.
        /// </summary>
        public bool SkipChunk;
    }

    private async Task ReceiveAllAsync(TransferSession session, IWebRtcPeerSession peer, Task peerLost, CancellationToken ct)
    {
        // Control messages and binary frames are raised by two events. Writing both into one queue
        // with a single reader handles them strictly in arrival order and never at the same time.
        var channel = Channel.CreateUnbounded<ReceiverEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        void QueueControl(string json)
        {
            try
            {
                if (ControlCodec.Deserialize(json) is { } msg)
                {
                    channel.Writer.TryWrite(new ReceiverEvent(true, msg, null));
                }
            }
            catch (Exception ex) { AppLogger.Error("Error deserializando control del emisor.", ex); }
        }

        void QueueBinary(ReadOnlyMemory<byte> data)
        {
            // ToArray copies the bytes into an array owned by the queued event, so later
            // processing does not depend on the memory the event passed in.
            channel.Writer.TryWrite(new ReceiverEvent(false, null, data.ToArray()));
        }

        peer.ControlReceived += QueueControl;
        peer.BinaryReceived += QueueBinary;

        // Resolved once per attempt and stored back, so resume checks, writes, cleanup and history
        // all use the same absolute directory.
        string downloadDir = ResolveDownloadDirectory(session.DownloadDirectory);
        session.DownloadDirectory = downloadDir;

        var ctx = new ReceiverContext();

        try
        {
            SetState(session, TransferState.Transferring);

            var reader = channel.Reader;

            // El emisor envía su ControlHello nada más abrir el DataChannel (SenderHandshakeAsync). Si
            // no llega, el bucle se quedaría esperando indefinidamente salvo por cancelación manual o
            // caída del canal. Este plazo máximo acota ese tiempo de espera inicial.
            bool helloReceived = false;
            // The deadline is fixed once. Later loops until the hello arrives wait only for the
            // time that is left. At least one second is allowed.
            var helloDeadline = DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, _settings.Transfer.PeerTimeoutSeconds));

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // Created before the race, so a readiness result is not lost when another task
                // wins.
                var readTask = reader.WaitToReadAsync(ct).AsTask();
                Task winner;
                if (!helloReceived)
                {
                    var timeoutTask = Task.Delay(helloDeadline - DateTimeOffset.UtcNow, ct);
                    winner = await Task.WhenAny(readTask, peerLost, timeoutTask);
                    if (winner == timeoutTask)
                    {
                        throw new TimeoutException("El emisor no envió el saludo inicial a tiempo.");
                    }
                }
                else
                {
                    winner = await Task.WhenAny(readTask, peerLost);
                }

                // If the peer is lost while events are still queued, those are processed first. A
                // reconnect is requested only once the queue is empty.
                if (winner == peerLost && !reader.TryPeek(out _))
                {
                    throw new ReconnectNeededException();
                }

                // WaitToReadAsync returns false only when the channel writer is completed. The
                // loop then ends as a normal return.
                if (!await readTask)
                {
                    break;
                }

                // Drains everything queued before waiting again, so bursts of fragments are
                // handled without one wait per event.
                while (reader.TryRead(out var evt))
                {
                    ct.ThrowIfCancellationRequested();

                    if (evt.IsControl)
                    {
                        // Only a ControlHello stops the hello deadline. Other early messages are
                        // still handled but do not count.
                        if (evt.Control is ControlHello) helloReceived = true;

                        // Events are handled one after another, so a file-complete check finishes
                        // before the next queued event is looked at.
                        var result = await HandleReceiverControlAsync(session, peer, evt.Control!, ctx, downloadDir, ct);
                        if (result == ReceiverControlResult.Completed)
                        {
                            return;
                        }
                    }
                    else
                    {
                        await ProcessDataFrameAsync(session, peer, evt.Data!, ctx, ct);
                    }
                }
            }
        }
        finally
        {
            peer.ControlReceived -= QueueControl;
            peer.BinaryReceived -= QueueBinary;

            if (ctx.Stream is not null)
            {
                // Flushed and closed with CancellationToken.None even on cancel or error, so bytes
                // already written stay in the partial file for a resume.
                await ctx.Stream.FlushAsync(CancellationToken.None);
                await ctx.Stream.DisposeAsync();
            }
            ctx.Hash?.Dispose();

            // Runs after the stream is closed, so a cancelled file's partial can be deleted.
            DeleteCancelledPartials(session, downloadDir);
        }
    }

    /// <summary>
    /// Limpieza del parcial de un archivo cancelado por el usuario (incluso el parcial
    /// de un primer chunk que llegó a crearse antes de la cancelación).
    /// </summary>
    private static void DeleteCancelledPartials(TransferSession session, string downloadDir)
    {
        foreach (var file in session.FileStates)
        {
            if (!file.Cancelled) continue;
            // The partial path is built directly from the relative path with the ".pipapart"
            // suffix.
            var partial = Path.Combine(downloadDir, file.RelativePath) + ".pipapart";
            try
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"No se pudo eliminar el parcial cancelado '{partial}': {ex.Message}");
            }
        }
    }

    private async Task<ReceiverControlResult> HandleReceiverControlAsync(
        TransferSession session,
        IWebRtcPeerSession peer,
        ControlMessage msg,
        ReceiverContext ctx,
        string downloadDir,
        CancellationToken ct)
    {
        switch (msg)
        {
            case ControlHello hello:
                {
                    // Any hello version other than 1 is rejected. The sender is told before the
                    // local exception ends this run in Error.
                    if (hello.Version != 1)
                    {
                        peer.SendControl(ControlCodec.Serialize(new ControlError { Code = "version_mismatch", Message = $"Versión de protocolo {hello.Version} no soportada." }));
                        throw new InvalidOperationException("Versión de protocolo incompatible con el emisor.");
                    }

                    // The acknowledgment and then the resume list: SenderHandshakeAsync waits for
                    // both.
                    peer.SendControl(ControlCodec.Serialize(new ControlHelloAck { Version = 1 }));

                    // Built from the chunks recorded as verified, limited to what the partial file
                    // on disk can still hold.
                    var resumeFiles = BuildResumeFiles(session, downloadDir);
                    peer.SendControl(ControlCodec.Serialize(new ControlResume { Files = resumeFiles }));
                }
                return ReceiverControlResult.Continue;

            case ControlChunkBegin begin:
                {
                    if (IsFileCancelled(session, begin.FileIndex))
                    {
                        // El usuario canceló este archivo: el emisor sigue enviando sus chunks,
                        // así que marcamos el contexto para descartar esta secuencia entera (ni
                        // stream, ni hash, ni escritura); en ChunkEnd se responde un ack de fallo
                        // para liberar el hueco de ventana.
                        ctx.FileIndex = begin.FileIndex;
                        ctx.ChunkIndex = begin.ChunkIndex;
                        ctx.ChunkBytes = begin.ChunkBytes;
                        ctx.Hash?.Dispose();
                        ctx.Hash = null;
                        ctx.SkipChunk = true;
                        return ReceiverControlResult.Continue;
                    }

                    // Opens or reuses the partial for this file. The offset comes from the chunk
                    // index, not from where the last write ended. Example: chunk 3 with 4 MiB
                    // chunks starts at 12 MiB.
                    ctx.Stream = await EnsureStreamAsync(session, begin.FileIndex, downloadDir, ctx, ct);
                    var offset = begin.ChunkIndex * session.Metadata.ChunkSizeBytes;
                    ctx.Stream.Seek(offset, SeekOrigin.Begin);
                    ctx.FileIndex = begin.FileIndex;
                    ctx.ChunkIndex = begin.ChunkIndex;
                    ctx.ChunkBytes = begin.ChunkBytes;
                    ctx.ExpectedHash = begin.ChunkHash;
                    // Any hash left from an unfinished earlier chunk is discarded, so each chunk's
                    // hash covers only its own fragments.
                    ctx.Hash?.Dispose();
                    ctx.Hash = _hash.CreateIncremental();
                }
                return ReceiverControlResult.Continue;

            case ControlChunkEnd end:
                {
                    // The failed ack still frees the sender's window slot. The file's state does
                    // not change.
                    if (ctx.SkipChunk)
                    {
                        ctx.SkipChunk = false;
                        // Ver ControlChunkBegin: archivo cancelado por el usuario, ack de fallo sin
                        // cambiar estado local.
                        peer.SendControl(ControlCodec.Serialize(new ControlChunkAck { Seq = end.Seq, FileIndex = end.FileIndex, ChunkIndex = end.ChunkIndex, Ok = false, Error = "archivo cancelado" }));
                        return ReceiverControlResult.Continue;
                    }

                    // No hash means no ChunkBegin was accepted for this sequence, so the chunk is
                    // rejected and the sender will resend it.
                    if (ctx.Hash is null)
                    {
                        peer.SendControl(ControlCodec.Serialize(new ControlChunkAck { Seq = end.Seq, FileIndex = end.FileIndex, ChunkIndex = end.ChunkIndex, Ok = false, Error = "chunk sin datos" }));
                        return ReceiverControlResult.Continue;
                    }

                    var hashResult = ctx.Hash.FinalizeHex();
                    ctx.Hash.Dispose();
                    ctx.Hash = null;

                    // Compared without regard to case, so upper-case and lower-case hex digests
                    // match.
                    bool ok = string.Equals(hashResult, ctx.ExpectedHash, StringComparison.OrdinalIgnoreCase);

                    peer.SendControl(
                        ControlCodec.Serialize(
                            new ControlChunkAck
                            {
                                Seq = end.Seq,
                                FileIndex = end.FileIndex,
                                ChunkIndex = end.ChunkIndex,
                                Ok = ok,
                                Error = ok ? null : $"hash esperado {ctx.ExpectedHash} != {hashResult}"
                            })
                        );

                    // Solo contabiliza (y por tanto persiste como reanudable) chunks confirmados tras
                    // verificar su propio hash; el hash final del archivo entero sigue siendo
                    // obligatorio aparte (ControlFileComplete) antes de marcar el archivo como terminado.
                    bool added = false;
                    // HashSet.Add returns false for a chunk that was already verified, so a resend
                    // of a good chunk does not count its bytes twice.
                    if (ok) lock (session.Sync) { added = session.FileStates[end.FileIndex].VerifiedChunks.Add(end.ChunkIndex); }
                    if (added)
                    {
                        lock (session.Sync)
                        {
                            session.Progress.TransferredBytes += ctx.ChunkBytes;
                            session.Progress.CurrentFile = session.Metadata.Files[end.FileIndex].FileName;
                        }
                        // Throttled. Most chunk verifications do not write state; the forced
                        // writes after each file and at the end of the run cover the rest.
                        await PersistStateAsync(session);
                    }
                }
                return ReceiverControlResult.Continue;

            case ControlFileComplete complete:
                {
                    // Checks and commits the file. The ack below tells the sender whether to go
                    // on.
                    bool ok = await VerifyAndCommitFileAsync(session, complete, downloadDir, ctx, ct);
                    // VerifyAndCommitFileAsync has already closed this stream. Clearing it makes
                    // the next ChunkBegin open a new one.
                    ctx.Stream = null;
                    ctx.Hash?.Dispose();
                    ctx.Hash = null;

                    peer.SendControl(ControlCodec.Serialize(new ControlFileAck
                    {
                        FileIndex = complete.FileIndex,
                        Ok = ok,
                        Error = ok ? null : "hash final no coincide con el archivo recibido."
                    }));
                }
                return ReceiverControlResult.Continue;

            // The only way ReceiveAllAsync returns normally after reading messages, which
            // RunReceiverAsync treats as success.
            case ControlTransferComplete:
                return ReceiverControlResult.Completed;

            case ControlCancel:
                // Cancels the session token. The loop's next check throws, and the run ends in
                // Cancelled.
                session.Cts.Cancel();
                return ReceiverControlResult.Continue;

            case ControlFileCancel cancel:
                // El emisor aborta sólo este archivo; el resto de la transferencia sigue.
                lock (session.Sync)
                {
                    // Later ChunkBegin messages for this file take the skip path, and its partial
                    // is deleted when receiving ends.
                    session.FileStates[cancel.FileIndex].Cancelled = true;
                }
                return ReceiverControlResult.Continue;

            case ControlError err:
                // A sender-side error fails this run in Error. It is not a reconnect request.
                throw new InvalidOperationException($"El emisor reportó un error: {err.Code} {err.Message}");

            default:
                return ReceiverControlResult.Continue;
        }
    }

    private async Task ProcessDataFrameAsync(TransferSession session, IWebRtcPeerSession peer, byte[] message, ReceiverContext ctx, CancellationToken ct)
    {
        var frame = DataFrameCodec.ReadDataHeader(message);
        // The header is parsed before the skip check, so an unreadable frame fails even while a
        // chunk is being skipped.
        if (ctx.SkipChunk) return;

        // Each fragment must belong to the chunk opened by the last ChunkBegin. A mismatch throws
        // InvalidDataException, which ends the run in Error.
        if (frame.FileIndex != ctx.FileIndex || frame.ChunkIndex != ctx.ChunkIndex || ctx.Hash is null)
        {
            throw new InvalidDataException($"Frame fuera de contexto: esperaba archivo {ctx.FileIndex} chunk {ctx.ChunkIndex}, recibí {frame.FileIndex}/{frame.ChunkIndex}.");
        }

        // The payload is whatever follows the first 21 bytes. It must match the length declared in
        // the header.
        var payloadLength = message.Length - 21;
        if (frame.PayloadLength != payloadLength)
        {
            throw new InvalidDataException("Longitud de payload inconsistente.");
        }

        if (ctx.Stream is null) throw new InvalidDataException("No hay stream abierto para escribir el fragmento.");
        // Written at the stream's current position, which ChunkBegin set. Fragments therefore land
        // in the order they arrive.
        await ctx.Stream.WriteAsync(message.AsMemory(21, frame.PayloadLength), ct);
        // The same bytes as the write are added to the chunk hash, so the ChunkEnd check matches
        // what was written to disk.
        ctx.Hash.Append(message, 21, frame.PayloadLength);
    }

    private async Task<FileStream> EnsureStreamAsync(TransferSession session, int fileIndex, string downloadDir, ReceiverContext ctx, CancellationToken ct)
    {
        var file = session.Metadata.Files[fileIndex];
        var finalPath = _files.PrepareDestination(downloadDir, file.RelativePath);
        var partialPath = _files.PartialPathFor(finalPath);

        // Consecutive chunks of the same file reuse one open stream.
        if (ctx.Stream is not null && ctx.StreamPath == partialPath)
        {
            return ctx.Stream;
        }

        // Switching files closes the previous partial first, so its bytes are on disk before it is
        // verified or resumed.
        if (ctx.Stream is not null)
        {
            await ctx.Stream.FlushAsync(ct);
            await ctx.Stream.DisposeAsync();
        }

        // OpenOrCreate keeps an existing partial's bytes, so resumed chunks land on top of earlier
        // data. FileShare.Read lets others read it while it is being written.
        var stream = new FileStream(partialPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 128 * 1024, useAsync: true);
        ctx.StreamPath = partialPath;
        return stream;
    }

    /// <summary>
    /// Cierra el parcial de un archivo tras recibir su hash final, verifica la integridad
    /// completa con un hash streaming sobre todo el archivo en disco y lo promociona a su
    /// nombre final con <see cref="IFileService.CommitPartial"/>. Si el hash no coincide o
    /// algo falla, se conserva el parcial para reanudar. Sólo se llega aquí tras un
    /// <see cref="ControlFileComplete"/> explícito del emisor.
    /// </summary>
    private async Task<bool> VerifyAndCommitFileAsync(TransferSession session, ControlFileComplete complete, string downloadDir, ReceiverContext ctx, CancellationToken ct)
    {
        var file = session.Metadata.Files[complete.FileIndex];
        var finalPath = _files.PrepareDestination(downloadDir, file.RelativePath);
        var partialPath = _files.PartialPathFor(finalPath);

        try
        {
            // Closes the stream so all written bytes are on disk before the partial is hashed.
            if (ctx.Stream is not null)
            {
                await ctx.Stream.FlushAsync(ct);
                await ctx.Stream.DisposeAsync();
            }
            ctx.StreamPath = null;

            // A file no chunk was ever written to has no partial. A 0-byte file gets no chunks at
            // all. An empty partial is created so it can still be hashed and committed.
            if (!File.Exists(partialPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(finalPath) ?? ".");
                await File.WriteAllBytesAsync(partialPath, Array.Empty<byte>(), ct);
            }

            // The whole partial is hashed again from disk, so the final check covers every byte,
            // including bytes kept from earlier runs.
            var hashHex = await HashFileAsync(partialPath, ct);
            if (!string.Equals(hashHex, complete.FinalHash, StringComparison.OrdinalIgnoreCase))
            {
                AppLogger.Error($"Hash final incorrecto para '{file.FileName}': esperado {complete.FinalHash}, recibido {hashHex}.", null);
                return false;
            }

            // Happens only after the hashes match. A mismatch returns false above and leaves the
            // partial in place.
            _files.CommitPartial(partialPath, finalPath);
            // Setting FinalPath marks the file as delivered. RecordHistoryAsync lists only files
            // that have it.
            session.FileStates[complete.FileIndex].FinalPath = finalPath;

            AppLogger.Info($"Archivo verificado y guardado: {finalPath}");
            // Forced, so a committed file is recorded even if a persist happened moments before.
            await PersistStateAsync(session, force: true);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through, so it is not turned into a failed file ack.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures become a negative ack. The sender then ends with an integrity error.
            AppLogger.Error($"Error verificando '{file.FileName}'.", ex);
            return false;
        }
    }

    #endregion

    #region Compartido

    private static Task CreatePeerLostSignal(IWebRtcPeerSession peer, TransferSession session)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Closing the channel counts as loss in any state.
        void OnClosed() => tcs.TrySetResult();

        // Failures count as loss only while data is moving or being verified. During negotiation,
        // the open timeout and handshake deal with problems.
        void OnFailed(string _)
        {
            if (session.State is TransferState.Transferring or TransferState.Verifying)
            {
                tcs.TrySetResult();
            }
        }

        peer.Closed += OnClosed;
        peer.Failed += OnFailed;

        return tcs.Task;
    }

    private static bool IsFileCancelled(TransferSession session, int fileIndex)
    {
        lock (session.Sync)
        {
            // Read under the lock because cancel flags are changed from the UI thread and from
            // control handlers.
            return session.FileStates[fileIndex].Cancelled;
        }
    }

    private static Dictionary<int, HashSet<long>> BuildVerifiedMap(ControlResume resume, TransferMetadata metadata)
    {
        var map = new Dictionary<int, HashSet<long>>();
        foreach (var file in resume.Files)
        {
            // If the receiver lists the same file index more than once, the last entry wins.
            map[file.FileIndex] = new HashSet<long>(file.VerifiedChunks);
        }
        return map;
    }

    private static long ComputeVerifiedBytes(Dictionary<int, HashSet<long>> verifiedMap, TransferMetadata metadata)
    {
        long total = 0;
        for (int i = 0; i < metadata.Files.Count; i++)
        {
            var file = metadata.Files[i];
            if (!verifiedMap.TryGetValue(i, out var chunks)) continue;
            foreach (var chunk in chunks)
            {
                // Uses the real chunk length, so a short last chunk or an index past the end adds
                // only what exists. Example: a 10-byte file with 4-byte chunks gives index 2 two
                // bytes and index 3 none.
                total += ChunkSizeAt(metadata.ChunkSizeBytes, file.Size, chunk);
            }
        }
        return total;
    }

    private static long ChunkSizeAt(long chunkSize, long fileSize, long chunkIndex)
    {
        // Example: chunkSize 4, fileSize 10, chunkIndex 2 gives start 8 and length min(4, 2) = 2.
        var start = chunkIndex * chunkSize;
        if (start >= fileSize) return 0;
        return Math.Min(chunkSize, fileSize - start);
    }

    private static List<ControlResumeFile> BuildResumeFiles(TransferSession session, string downloadDir)
    {
        var list = new List<ControlResumeFile>();
        foreach (var file in session.FileStates)
        {
            // Files with nothing verified are still listed, so the sender learns their cancel
            // flag.
            if (file.VerifiedChunks.Count == 0)
            {
                list.Add(new ControlResumeFile { FileIndex = file.FileIndex, VerifiedChunks = [], Cancelled = file.Cancelled });
                continue;
            }

            // If the partial file is gone, all recorded chunks are dropped, so the sender resends
            // the whole file.
            var partial = Path.Combine(downloadDir, file.RelativePath) + ".pipapart";
            if (!File.Exists(partial))
            {
                list.Add(new ControlResumeFile { FileIndex = file.FileIndex, VerifiedChunks = [], Cancelled = file.Cancelled });
                continue;
            }

            // Keeps only chunks whose start lies inside the partial file. Example: a 9-byte
            // partial with 4-byte chunks keeps indices 0 to 2 (starts 0, 4, 8) and drops index 3
            // (start 12).
            long partialLength = new FileInfo(partial).Length;
            var verified = file.VerifiedChunks
                .Where(c => (c * session.Metadata.ChunkSizeBytes) < partialLength)
                .ToList();

            list.Add(new ControlResumeFile { FileIndex = file.FileIndex, VerifiedChunks = verified, Cancelled = file.Cancelled });
        }
        return list;
    }

    private async Task DrainAsync(Counter outstanding, SemaphoreSlim drainSignal, Task peerLost, CancellationToken ct)
    {
        while (Volatile.Read(ref outstanding.Value) > 0)
        {
            // Waits for a zero-count release, or stops with a reconnect request if the peer is
            // lost first. Each release causes the count to be read again.
            if (await Task.WhenAny(drainSignal.WaitAsync(ct), peerLost) == peerLost)
            {
                throw new ReconnectNeededException();
            }
        }
    }

    private async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        // SHA-256 over the whole file in 1 MiB reads. Lower-case hex output is compared without
        // regard to case.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 * 1024 * 1024, useAsync: true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(1 * 1024 * 1024);
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                hash.AppendData(buffer, 0, read);
            }
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private string ResolveDownloadDirectory(string? overrideDir = null)
    {
        // An explicit override wins over the configured directory, and that wins over the default.
        // Both are made absolute.
        var dir = string.IsNullOrWhiteSpace(overrideDir)
            ? (string.IsNullOrWhiteSpace(_settings.DownloadDirectory) ? AppPaths.DefaultDownloadDir : Path.GetFullPath(_settings.DownloadDirectory))
            : Path.GetFullPath(overrideDir);
        // Creating the directory does nothing if it already exists, so it is always present before
        // partial files are opened.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Apunta la transferencia terminada al historial del usuario (sin interrumpirla si
    /// algo falla; la transferencia ya está terminada y persistida a nivel de archivo).
    /// </summary>
    private async Task RecordHistoryAsync(TransferSession session)
    {
        try
        {
            var files = new System.Collections.Generic.List<DownloadedFile>();
            // On the receiving side, only files that were committed are recorded. Cancelled or
            // rejected files have no FinalPath.
            if (session.Direction == TransferDirection.Receiving)
            {
                foreach (var f in session.FileStates)
                {
                    if (string.IsNullOrWhiteSpace(f.FinalPath)) continue;
                    files.Add(new DownloadedFile { FileName = f.FileName, RelativePath = f.RelativePath, FullPath = f.FinalPath, Size = f.TotalSize });
                }
            }
            else
            {
                // Al enviar, los archivos cancelados explícitamente no son parte de la carga real.
                for (int i = 0; i < session.Metadata.Files.Count; i++)
                {
                    var info = session.Metadata.Files[i];
                    if (session.FileStates[i].Cancelled) continue;
                    files.Add(new DownloadedFile { FileName = info.FileName, RelativePath = info.RelativePath, FullPath = info.FullPath, Size = info.Size });
                }
            }

            // A transfer that delivered no file adds no history entry.
            if (files.Count == 0) return;

            var entry = new DownloadHistoryEntry
            {
                TransferId = session.Metadata.TransferId,
                HumanCode = session.Metadata.HumanCode,
                Direction = session.Direction,
                CompletedAtUtc = DateTimeOffset.UtcNow,
                DestinationDirectory = session.Direction == TransferDirection.Receiving ? session.DownloadDirectory : null,
                TotalBytes = session.Metadata.TotalBytes,
                Files = files
            };

            // CancellationToken.None: the transfer is already done, so a pending cancel must not
            // skip the entry.
            await _history.AppendAsync(entry, CancellationToken.None);
            AppLogger.Info($"Historial actualizado: {files.Count} archivo(s) ({session.Direction}).");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a history failure never changes the
            // transfer's result.
            AppLogger.Error("No se pudo registrar el historial de la transferencia.", ex);
        }
    }

    /// <summary>
    /// Persiste los chunks verificados actuales para poder saltárselos al reanudar
    /// (incluso tras reiniciar la app). Las escrituras se limitan por intervalo salvo
    /// que se fuerce una escritura inmediata.
    /// </summary>
    private async Task PersistStateAsync(TransferSession session, bool force = false)
    {
        if (!force)
        {
            var now = DateTimeOffset.UtcNow;
            // Interval of at least one second. Example: StatePersistSeconds 0 still allows at most
            // one unforced write per second.
            var interval = TimeSpan.FromSeconds(Math.Max(1, _settings.Transfer.StatePersistSeconds));
            if (now - _lastStatePersistUtc < interval) return;
            _lastStatePersistUtc = now;
        }
        else
        {
            // A forced write also resets the interval, so the next unforced write waits a full
            // interval after it.
            _lastStatePersistUtc = DateTimeOffset.UtcNow;
        }

        // The current file states are saved as they are, including verified chunks, cancel flags
        // and final paths.
        var state = new PersistedTransferState
        {
            TransferId = session.Metadata.TransferId,
            HumanCode = session.Metadata.HumanCode,
            Direction = session.Direction,
            ChunkSizeBytes = session.Metadata.ChunkSizeBytes,
            TotalBytes = session.Metadata.TotalBytes,
            CreatedAtUtc = session.Metadata.CreatedAtUtc,
            Files = session.FileStates
        };

        // CancellationToken.None, so state is still written while a cancelled transfer winds down.
        await _stateStore.SaveAsync(state, CancellationToken.None);
    }

    private void SetState(TransferSession session, TransferState state)
    {
        // Only the write is locked. The event runs outside the lock, so handlers can read the
        // session through Sync without deadlocking.
        lock (session.Sync) { session.State = state; }
        SessionStateChanged?.Invoke(session);
    }

    private async Task TryNotifyPeerAsync(IWebRtcPeerSession? peer, string kind)
    {
        // Skipped when there is no peer or the channel is closed. Send errors are swallowed,
        // because the transfer has already failed or been cancelled.
        if (peer is null || !peer.IsDataChannelOpen) return;
        try
        {
            // "cancel" sends ControlCancel. Any other value sends a generic ControlError.
            if (kind == "cancel")
                peer.SendControl(ControlCodec.Serialize(new ControlCancel { Reason = "cancelado por el usuario" }));
            else
                peer.SendControl(ControlCodec.Serialize(new ControlError { Code = "transfer_error", Message = "error local" }));
        }
        catch { }

        // The method has no real asynchronous work. This await only completes the task.
        await Task.CompletedTask;
    }

    private static async Task SafeDisposeAsync(IWebRtcPeerSession? peer)
    {
        if (peer is null) return;
        // Disposal errors are logged at debug level and swallowed, so cleanup in finally blocks
        // can keep going.
        try { await peer.DisposeAsync(); } catch (Exception ex) { AppLogger.Debug("Error disponiendo sesión WebRTC: " + ex.Message); }
    }

    #endregion
}
