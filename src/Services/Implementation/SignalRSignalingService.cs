/*
 * Wraps a SignalR hub connection as the signaling channel for a peer transfer. ConnectAsync builds
 * and starts the connection under a one-at-a-time gate and registers hub callbacks, which either
 * complete a waiting create or join call or are re-raised as MessageReceived events.
 * CreateTransferAsync and JoinTransferAsync invoke the hub and then wait, within the configured
 * timeout, for the server's matching callback. The other send methods are plain invocations that
 * finish when the hub call does. Every method that uses RequireConnection throws until
 * ConnectAsync has succeeded.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

public sealed class SignalRSignalingService : ISignalingService, IAsyncDisposable
{
    private readonly AppSettings _settings;
    private readonly IAuthService _auth;
    private HubConnection? _connection;
    /// <summary>
    /// Serializes ConnectAsync and DisconnectAsync so two callers never build or dispose
    /// connections at the same time; the other methods read _connection without taking it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds only one join at a time: JoinTransferAsync replaces it on each call, and
    /// OnTransferInfo completes whichever source is current. Asynchronous continuations keep
    /// awaiting code off the SignalR callback.
    /// </summary>
    private TaskCompletionSource<TransferMetadataDto> _pendingJoin =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Keyed by transfer id, so an OnCreated for one id completes only the CreateTransferAsync
    /// waiting on that id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> _pendingCreates = new();

    public SignalRSignalingService(AppSettings settings, IAuthService auth)
    {
        _settings = settings;
        _auth = auth;
    }

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public event EventHandler<SignalingEventArgs>? MessageReceived;
    public event EventHandler<bool>? ConnectionStateChanged;

    public async Task ConnectAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Only the Connected state returns early; a Reconnecting or Disconnected connection
            // falls through and is replaced.
            if (IsConnected)
            {
                return;
            }
            if (_connection is not null)
            {
                // La conexión anterior (cerrada o reconectando) no debe seguir emitiendo eventos.
                await _connection.DisposeAsync();
                _connection = null;
            }

            var url = NormalizeUrl(_settings.Signaling.Url);
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("No se configuró la URL de signaling en appsettings.json.");
            }

            AppLogger.Info($"SignalR: conectando a {url}");
            var builder = new HubConnectionBuilder()
                .WithUrl(url, options =>
                {
                    // The token is read through the delegate rather than captured here, so its
                    // current value is used whenever the client asks for it.
                    options.AccessTokenProvider = () => Task.FromResult(_auth.Token);
                })
                .WithAutomaticReconnect();

            var connection = builder.Build();

            // Closed does not clear _connection; IsConnected then reports false, and the next
            // ConnectAsync disposes the old connection and builds a new one.
            connection.Closed += ex =>
            {
                AppLogger.Warn($"SignalR: conexión cerrada: {ex?.Message ?? "sin error"}");
                // The check matches text, so any close exception mentioning 401, Unauthorized or
                // Forbidden is reported to the auth service.
                if (IsUnauthorized(ex))
                {
                    _auth.ReportUnauthorized();
                }
                RaiseConnectionStateChanged(false);
                return Task.CompletedTask;
            };
            connection.Reconnecting += ex =>
            {
                AppLogger.Warn($"SignalR: reconectando... {ex?.Message}");
                RaiseConnectionStateChanged(false);
                return Task.CompletedTask;
            };
            connection.Reconnected += _ =>
            {
                AppLogger.Info("SignalR: reconectado exitosamente.");
                RaiseConnectionStateChanged(true);
                return Task.CompletedTask;
            };

            // The code argument is ignored. A callback for an id with no pending create, for
            // example one that already timed out and was removed, is dropped.
            connection.On<Guid, string>("OnCreated", (transferId, code) =>
            {
                if (_pendingCreates.TryGetValue(transferId, out var created))
                {
                    created.TrySetResult();
                }
            });
            // Completes the current join source no matter which code it answers; TrySetResult
            // makes a repeated callback harmless.
            connection.On<Guid, string, TransferMetadataDto, string?>("OnTransferInfo", (transferId, code, metadata, authToken) =>
            {
                _pendingJoin.TrySetResult(metadata);
            });
            // Bypasses HandleSignal and raises PeerJoined with only the transfer id.
            connection.On<Guid>("OnJoined", transferId =>
            {
                MessageReceived?.Invoke(this, new SignalingEventArgs(
                    SignalingMessageKind.PeerJoined, transferId));
            });
            connection.On<Guid, SignalDto>("OnSignal", (transferId, dto) =>
            {
                HandleSignal(transferId, dto);
            });

            // Clamped to at least one second: a configured 0 or -5 gives 1s.
            var timeout = TimeSpan.FromSeconds(Math.Max(1, _settings.Signaling.ConnectionTimeoutSeconds));
            // Linked to the caller's token, so either caller cancellation or the timeout stops
            // StartAsync, and both are reported below as TimeoutException.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            AppLogger.Info($"SignalR: iniciando conexión (timeout={timeout.TotalSeconds}s, token={(_auth.Token != null ? "sí" : "NO")})");
            try
            {
                await connection.StartAsync(timeoutCts.Token);
                AppLogger.Info($"SignalR: conectado exitosamente a {url}");
            }
            catch (OperationCanceledException)
            {
                AppLogger.Error($"SignalR: timeout tras {timeout.TotalSeconds}s al conectar a {url}");
                // A failed connection is disposed and never stored, so _connection stays null and
                // IsConnected stays false.
                await connection.DisposeAsync();
                throw new TimeoutException($"Tiempo de espera agotado ({timeout.TotalSeconds}s) al conectar con el servidor de signaling en {url}.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"SignalR: error al conectar a {url}", ex);
                await connection.DisposeAsync();
                throw;
            }
            // Stored only after StartAsync succeeds, so RequireConnection never hands out a
            // connection that has not started.
            _connection = connection;
            RaiseConnectionStateChanged(true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<TransferCreatedResult> CreateTransferAsync(TransferMetadata metadata, CancellationToken ct)
    {
        var connection = RequireConnection();
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the invoke so an OnCreated that arrives before InvokeAsync returns
        // still finds it. A second create with the same id overwrites the entry.
        _pendingCreates[metadata.TransferId] = tcs;
        try
        {
            await connection.InvokeAsync(
                "CreateTransfer",
                metadata.TransferId,
                metadata.HumanCode,
                ToDto(metadata),
                ct);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(_settings.Signaling.ConnectionTimeoutSeconds));
            // On timeout the OperationCanceledException propagates as is; only JoinTransferAsync
            // turns it into TimeoutException.
            await tcs.Task.WaitAsync(timeoutCts.Token);
            return new TransferCreatedResult(metadata.TransferId, metadata.HumanCode);
        }
        finally
        {
            // Runs on success, timeout and hub failure alike, so entries never outlive their call.
            _pendingCreates.TryRemove(metadata.TransferId, out _);
        }
    }

    public async Task<TransferJoinResult> JoinTransferAsync(string humanCode, CancellationToken ct)
    {
        var connection = RequireConnection();
        // Replaced before the invoke so an early OnTransferInfo completes this call's source. A
        // concurrent join would replace it and leave the first waiting until its timeout.
        _pendingJoin = new TaskCompletionSource<TransferMetadataDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Normalizes the code, for example " ab12 " becomes "AB12"; ResolveCodeAsync applies
            // the same normalization.
            await connection.InvokeAsync("Join", humanCode.Trim().ToUpperInvariant(), ct);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(_settings.Signaling.ConnectionTimeoutSeconds));
            var dto = await _pendingJoin.Task.WaitAsync(timeoutCts.Token);
            // The last value is the transfer id formatted as 32 hex digits without hyphens.
            return new TransferJoinResult(dto.TransferId, dto.HumanCode, ToModel(dto), dto.TransferId.ToString("N"));
        }
        catch (OperationCanceledException)
        {
            // Both caller cancellation and the wait timeout end here; errors thrown by InvokeAsync
            // itself pass through unchanged.
            throw new TimeoutException("Tiempo de espera agotado al unirse a la transferencia.");
        }
    }

    public async Task<TransferMetadata> ResolveCodeAsync(string humanCode, CancellationToken ct)
    {
        var connection = RequireConnection();
        // A direct request and response that uses no callback or pending source.
        var dto = await connection.InvokeAsync<TransferMetadataDto>("GetTransferInfo", humanCode.Trim().ToUpperInvariant(), ct);
        return ToModel(dto);
    }

    public Task SendDescriptionAsync(Guid transferId, string sdp, string sdpType, CancellationToken ct)
    {
        return RequireConnection().InvokeAsync("Signal", transferId, new SignalDto
        {
            Type = SignalType.Description,
            Sdp = sdp,
            SdpType = sdpType
        }, ct);
    }

    public Task SendCandidateAsync(Guid transferId, string candidate, string? mid, CancellationToken ct)
    {
        return RequireConnection().InvokeAsync("Signal", transferId, new SignalDto
        {
            Type = SignalType.Candidate,
            Candidate = candidate,
            Mid = mid
        }, ct);
    }

    public Task NotifyReadyAsync(Guid transferId, CancellationToken ct)
    {
        return RequireConnection().InvokeAsync("Signal", transferId, new SignalDto
        {
            Type = SignalType.Ready
        }, ct);
    }

    public Task LeaveAsync(Guid transferId, CancellationToken ct)
    {
        // Returns quietly when disconnected, so leaving during teardown does not throw from
        // RequireConnection.
        if (!IsConnected)
        {
            return Task.CompletedTask;
        }
        return RequireConnection().InvokeAsync("Leave", transferId, ct);
    }

    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Cleared before disposing, so calls made during disposal throw from RequireConnection
            // instead of using a closing connection. The state event fires only if a connection
            // existed.
            var connection = _connection;
            _connection = null;
            if (connection is not null)
            {
                await connection.DisposeAsync();
                RaiseConnectionStateChanged(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
    }

    private HubConnection RequireConnection()
        => _connection ?? throw new InvalidOperationException("El signaling no está conectado.");

    private void HandleSignal(Guid transferId, SignalDto dto)
    {
        // Unknown signal types map to RemoteError, the same as an explicit Error signal.
        var kind = dto.Type switch
        {
            SignalType.Description => SignalingMessageKind.RemoteDescription,
            SignalType.Candidate => SignalingMessageKind.RemoteCandidate,
            SignalType.Ready => SignalingMessageKind.PeerReady,
            SignalType.Reject => SignalingMessageKind.PeerRejected,
            SignalType.Leave => SignalingMessageKind.PeerLeft,
            SignalType.Error => SignalingMessageKind.RemoteError,
            _ => SignalingMessageKind.RemoteError
        };

        // Every payload field is forwarded as the DTO holds it; fields that this signal type does
        // not set pass through unchanged.
        MessageReceived?.Invoke(this, new SignalingEventArgs(
            kind,
            transferId,
            Sdp: dto.Sdp,
            SdpType: dto.SdpType,
            Candidate: dto.Candidate,
            CandidateMid: dto.Mid,
            Error: dto.Error));
    }

    private void RaiseConnectionStateChanged(bool connected)
        => ConnectionStateChanged?.Invoke(this, connected);

    private static string NormalizeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }
        url = url.Trim();
        if (url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url["wss://".Length..];
        }
        else if (url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
        {
            url = "http://" + url["ws://".Length..];
        }
        return url;
    }

    private static bool IsUnauthorized(Exception? ex)
    {
        if (ex is null)
        {
            return false;
        }
        // ToString includes inner exceptions and the stack trace, so a match anywhere in that text
        // counts.
        var text = ex.ToString();
        return text.Contains("401", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Forbidden", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies each file's path, name and size; FullPath is not part of the DTO and is not sent.
    /// </summary>
    public static TransferMetadataDto ToDto(TransferMetadata metadata) => new()
    {
        TransferId = metadata.TransferId,
        HumanCode = metadata.HumanCode,
        ChunkSizeBytes = metadata.ChunkSizeBytes,
        TotalBytes = metadata.TotalBytes,
        TotalChunks = metadata.TotalChunks,
        ProtocolVersion = metadata.ProtocolVersion,
        CreatedAtUtc = metadata.CreatedAtUtc,
        Files = metadata.Files
            .Select(f => new TransferFileDto
            {
                RelativePath = f.RelativePath,
                FileName = f.FileName,
                Size = f.Size
            }).ToList()
    };

    /// <summary>
    /// The DTO carries no local path, so every file's FullPath starts empty.
    /// </summary>
    public static TransferMetadata ToModel(TransferMetadataDto dto) => new()
    {
        TransferId = dto.TransferId,
        HumanCode = dto.HumanCode,
        ChunkSizeBytes = dto.ChunkSizeBytes,
        TotalBytes = dto.TotalBytes,
        TotalChunks = dto.TotalChunks,
        ProtocolVersion = dto.ProtocolVersion,
        CreatedAtUtc = dto.CreatedAtUtc,
        Files = dto.Files
            .Select(f => new TransferFileInfo
            {
                RelativePath = f.RelativePath,
                FileName = f.FileName,
                FullPath = string.Empty,
                Size = f.Size
            }).ToList()
    };
}
