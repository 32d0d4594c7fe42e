/*
 * Keeps a SignalR connection to the signaling server's presence hub, provided a server URL and a
 * session token exist. It mirrors the other online devices into an observable list and raises
 * events for incoming transfer invites, texts, chat invites and chat messages. StartAsync builds
 * the connection and registers the server-to-client handlers. Once connected, it starts one timer
 * that announces this device every 15 seconds and another that drops peers not updated for 90
 * seconds, then requests the full online list. Handlers and pruning update `_byComposite` under
 * `_sync` and apply list changes through the UI dispatcher captured at construction. After a
 * reconnect the device re-announces and rejoins every recorded chat room; StopAsync tears this
 * down and clears all shared state.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.UI.Dispatching;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Cliente del hub global de presencia del signaling. Mantiene una conexión persistente
/// mientras el usuario esté autenticado; publica el catálogo de dispositivos en vivo, mueve
/// invitaciones, textos y chats, y re-anuncia la presencia al reconectar.
/// </summary>
public sealed class ServerPresenceService : IServerPresenceService, IAsyncDisposable
{
    /// <summary>
    /// Period of this device's own AnnouncePresence calls; the first call fires immediately at
    /// start.
    /// </summary>
    private const int AnnounceIntervalSeconds = 15;
    private const int PruneIntervalSeconds = 30;
    /// <summary>
    /// A peer's LastSeenUtc is refreshed only by DeviceAppeared or RefreshAsync. With pruning every
    /// 30 s, a silent peer disappears roughly 90 to 120 s after its last update.
    /// </summary>
    private static readonly TimeSpan StaleDeviceTtl = TimeSpan.FromSeconds(90);

    private readonly AppSettings _settings;
    private readonly IAuthService _auth;
    private readonly DeviceIdentity _identity;
    private readonly DispatcherQueue? _uiQueue;
    /// <summary>
    /// UI-bound list exposed read-only as Devices; it holds the same ServerDevice instances as
    /// `_byComposite`, so both must change together under `_sync`.
    /// </summary>
    private readonly ObservableCollection<ServerDevice> _devices = [];
    /// <summary>
    /// Keyed by "DeviceId#InstanceId", compared case-insensitively, so ids differing only in case
    /// map to one entry.
    /// </summary>
    private readonly Dictionary<string, ServerDevice> _byComposite = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Room ids started or joined by this client, replayed by RejoinAsync after an automatic
    /// reconnect.
    /// </summary>
    private readonly HashSet<string> _chatRooms = new(StringComparer.Ordinal);
    private readonly object _sync = new();

    private HubConnection? _connection;
    private CancellationTokenSource? _cts;
    private Timer? _announceTimer;
    private Timer? _pruneTimer;

    public ServerPresenceService(AppSettings settings, IAuthService auth, DeviceIdentity identity)
    {
        _settings = settings;
        _auth = auth;
        _identity = identity;
        // Captures the constructing thread's dispatcher; if that thread has none, this is null and
        // OnUi runs actions inline.
        _uiQueue = DispatcherQueue.GetForCurrentThread();
        Devices = new ReadOnlyObservableCollection<ServerDevice>(_devices);
    }

    public ReadOnlyObservableCollection<ServerDevice> Devices { get; }

    /// <summary>
    /// True as soon as StartAsync assigns `_cts`, i.e. while still connecting, not only when
    /// connected.
    /// </summary>
    public bool IsRunning => _cts is not null;

    public event EventHandler<TransferInvite>? TransferInviteReceived;

    public event EventHandler<DeviceTextMessage>? TextReceived;

    public event EventHandler<DeviceChatInvite>? ChatInviteReceived;

    public event EventHandler<DeviceChatMessage>? ChatMessageReceived;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A non-null `_cts` means a start is in progress or done, so repeated calls return without
        // a second connection.
        if (_cts is not null)
        {
            return;
        }

        var baseUrl = NormalizeUrl(_settings.Signaling.Url);
        var token = _auth.Token;
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token))
        {
            // Sin servidor configurado o sin sesión no hay presencia global posible.
            return;
        }

        // Kept in a local because StopAsync may null `_cts` during the await; the cancellation
        // check after connecting reads this local.
        var cts = _cts = new CancellationTokenSource();

        var connection = new HubConnectionBuilder()
            .WithUrl(baseUrl, options => options.AccessTokenProvider = () => Task.FromResult<string?>(_auth.Token))
            .WithAutomaticReconnect()
            .Build();

        // These string names must match the method names the hub invokes on clients; a mismatch
        // silently drops those messages.
        connection.On<DevicePresenceDto>("DeviceAppeared", dto => HandleDeviceAppeared(dto));
        connection.On<string>("DeviceGone", composite => HandleDeviceGone(composite));
        connection.On<Guid, string, TransferMetadataDto, DevicePresenceDto>("OnTransferInvite", (id, code, metadata, sender) => HandleTransferInvite(id, code, metadata, sender));
        connection.On<DevicePresenceDto, string>("OnTextFrom", (sender, text) => HandleText(sender, text));
        connection.On<string, DevicePresenceDto>("OnChatInvite", (roomId, peer) => HandleChatInvite(roomId, peer));
        connection.On<string, DevicePresenceDto, string>("OnChatMessage", (roomId, sender, text) => HandleChatMessage(roomId, sender, text));
        connection.Closed += _ =>
        {
            AppLogger.Debug("Presencia: conexión cerrada.");
            return Task.CompletedTask;
        };
        // Offloads the re-announce and room rejoin to the thread pool rather than running them
        // inline in the reconnect callback.
        connection.Reconnected += _ => Task.Run(RejoinAsync);

        try
        {
            await connection.StartAsync(ct);
        }
        catch (Exception ex)
        {
            // On a failed connect the connection is disposed and `_cts` cleared, so IsRunning
            // turns false and a later StartAsync can retry.
            AppLogger.Warn("Presencia: no se pudo conectar con el servidor (" + ex.Message + ").");
            await connection.DisposeAsync();
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
            return;
        }

        if (cts.IsCancellationRequested)
        {
            // StopAsync llegó mientras se conectaba: nada de lo iniciado debe quedar vivo.
            await connection.DisposeAsync();
            return;
        }

        // Published only after the connect succeeded and no stop arrived, so senders see null
        // until the connection is usable.
        _connection = connection;
        _announceTimer = new Timer(_ => Announce(), null, TimeSpan.Zero, TimeSpan.FromSeconds(AnnounceIntervalSeconds));
        // The first prune runs 30 s after start, then every 30 s.
        _pruneTimer = new Timer(_ => Prune(), null, TimeSpan.FromSeconds(PruneIntervalSeconds), TimeSpan.FromSeconds(PruneIntervalSeconds));
        AppLogger.Info("Presencia global activa vía el servidor de signaling.");
        // Fire-and-forget: RefreshAsync catches and logs its own failures.
        _ = RefreshAsync();
    }

    public async Task StopAsync()
    {
        var cts = _cts;
        if (cts is null)
        {
            return;
        }

        // Clearing `_cts` first makes IsRunning false immediately; the token cancelled below is
        // what an in-flight StartAsync checks.
        _cts = null;
        _announceTimer?.Dispose();
        _announceTimer = null;
        _pruneTimer?.Dispose();
        _pruneTimer = null;

        cts.Cancel();
        var connection = _connection;
        _connection = null;
        if (connection is not null)
        {
            try
            {
                await connection.DisposeAsync();
            }
            catch
            {
            }
        }

        cts.Dispose();
        // Index, list and room set are cleared together so no stale room is replayed and no device
        // survives in only one collection.
        lock (_sync)
        {
            _byComposite.Clear();
            _devices.Clear();
            _chatRooms.Clear();
        }

        AppLogger.Info("Presencia global detenida.");
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    public async Task<bool> InviteTransferAsync(ServerDevice target, Guid transferId, string code, TransferMetadata metadata)
    {
        var connection = _connection;
        // Invites and texts report failure as false instead of throwing, both when offline and
        // when the hub call fails; otherwise the hub's bool reply is returned.
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return false;
        }

        if (target is null || transferId == Guid.Empty || string.IsNullOrWhiteSpace(code) || metadata is null)
        {
            return false;
        }

        try
        {
            return await connection.InvokeAsync<bool>(
                "InviteTransfer",
                target.CompositeId,
                transferId,
                code.Trim().ToUpperInvariant(),
                SignalRSignalingService.ToDto(metadata),
                BuildPresenceDto());
        }
        catch (Exception ex)
        {
            AppLogger.Debug("No se pudo invitar al dispositivo (" + ex.Message + ").");
            return false;
        }
    }

    public async Task<bool> SendTextToAsync(ServerDevice target, string text)
    {
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return false;
        }

        if (target is null || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            return await connection.InvokeAsync<bool>("SendTextTo", target.CompositeId, BuildPresenceDto(), text);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("No se pudo enviar el texto (" + ex.Message + ").");
            return false;
        }
    }

    public async Task<string> StartChatAsync(ServerDevice target)
    {
        // Unlike the invite and text senders, the chat methods throw when `_connection` is null
        // and let hub errors propagate. RequireConnected checks only for null, not the connection
        // state.
        var connection = RequireConnected();
        var roomId = await connection.InvokeAsync<string>("StartChat", target.CompositeId, BuildPresenceDto());
        // Only non-blank room ids are recorded for rejoin after a reconnect.
        if (!string.IsNullOrWhiteSpace(roomId))
        {
            lock (_sync)
            {
                _chatRooms.Add(roomId);
            }
        }

        return roomId;
    }

    public async Task JoinChatAsync(string roomId)
    {
        var connection = RequireConnected();
        await connection.InvokeAsync("JoinChat", roomId);
        // The room is recorded only after JoinChat returns; if the invoke throws, it is not
        // replayed on reconnect.
        lock (_sync)
        {
            _chatRooms.Add(roomId);
        }
    }

    public async Task SendChatAsync(string roomId, string text)
    {
        var connection = RequireConnected();
        await connection.InvokeAsync("SendChat", roomId, text);
    }

    private HubConnection RequireConnected()
        => _connection ?? throw new InvalidOperationException("No estás conectado al servidor.");

    /// <summary>
    /// Identity sent with announces, invites, texts and chat starts; TcpPort is always 0 and User
    /// falls back to an empty string.
    /// </summary>
    private DevicePresenceDto BuildPresenceDto()
        => new()
        {
            DeviceId = _identity.DeviceId,
            InstanceId = _identity.InstanceId,
            DeviceName = _identity.DeviceName,
            User = _auth.Username ?? string.Empty,
            Platform = "windows",
            AppVersion = _identity.VersionDisplay,
            TcpPort = 0,
        };

    /// <summary>
    /// Re-announces, then rejoins each recorded room. A failure for one room is logged and the loop
    /// continues with the rest.
    /// </summary>
    private async Task RejoinAsync()
    {
        try
        {
            var connection = _connection;
            if (connection is null)
            {
                return;
            }

            await AnnounceAsync();
            string[] rooms;
            lock (_sync)
            {
                // Snapshot under the lock so StartChatAsync or JoinChatAsync can add rooms while
                // the rejoin loop awaits.
                rooms = _chatRooms.ToArray();
            }

            foreach (var room in rooms)
            {
                try
                {
                    await connection.InvokeAsync("JoinChat", room);
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"Presencia: no se pudo re-unir al chat '{room}' ({ex.Message}).");
                }
            }

            AppLogger.Info("Presencia: reconectada (presencia y chats restablecidos).");
        }
        catch (Exception ex)
        {
            AppLogger.Debug("Presencia: la reconexión no pudo completarse: " + ex.Message);
        }
    }

    /// <summary>
    /// Awaitable announce used by RejoinAsync; unlike Announce, it swallows failures without
    /// logging.
    /// </summary>
    private async Task AnnounceAsync()
    {
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        try
        {
            await connection.InvokeAsync("AnnouncePresence", BuildPresenceDto());
        }
        catch
        {
        }
    }

    private void Announce()
    {
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        // Built on the timer thread; the invoke uses the connection captured and checked above,
        // not whatever `_connection` holds later.
        var dto = BuildPresenceDto();
        _ = Task.Run(async () =>
        {
            try
            {
                await connection.InvokeAsync("AnnouncePresence", dto);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("Presencia: falló el anuncio (" + ex.Message + ").");
            }
        });
    }

    /// <summary>
    /// (Re)hidrata la lista completa de dispositivos en línea.
    /// </summary>
    private async Task RefreshAsync()
    {
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        try
        {
            var online = await connection.InvokeAsync<List<DevicePresenceDto>>("GetOnlineDevices");
            // One timestamp for the whole batch, so every device in this response gets the same
            // LastSeenUtc.
            var now = DateTimeOffset.UtcNow;
            // The merge runs through OnUi because it adds to `_devices`. Devices missing from this
            // response are not removed here; Prune removes them.
            OnUi(() =>
            {
                lock (_sync)
                {
                    foreach (var dto in online)
                    {
                        var composite = dto.DeviceId + "#" + dto.InstanceId;
                        // This client's own entry is skipped so it never appears in its own list.
                        if (string.Equals(composite, _identity.CompositeId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (_byComposite.TryGetValue(composite, out var existing))
                        {
                            // Merge rule: blank names and platforms and null User or AppVersion
                            // keep the old value, while TcpPort is always overwritten. For
                            // example, an existing "Laptop" with an incoming "" stays "Laptop".
                            existing.DeviceName = string.IsNullOrWhiteSpace(dto.DeviceName) ? existing.DeviceName : dto.DeviceName;
                            existing.User = dto.User ?? existing.User;
                            existing.Platform = string.IsNullOrWhiteSpace(dto.Platform) ? existing.Platform : dto.Platform;
                            existing.AppVersion = dto.AppVersion ?? existing.AppVersion;
                            existing.TcpPort = dto.TcpPort;
                            existing.LastSeenUtc = now;
                        }
                        else
                        {
                            var device = Map(dto, now);
                            _byComposite[composite] = device;
                            _devices.Add(device);
                        }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            AppLogger.Debug("Presencia: no se pudo refrescar la lista (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Rejects entries missing either id before touching shared state. For an existing device,
    /// Platform is not updated on this path.
    /// </summary>
    private void HandleDeviceAppeared(DevicePresenceDto? dto)
    {
        if (dto is null || string.IsNullOrWhiteSpace(dto.DeviceId) || string.IsNullOrWhiteSpace(dto.InstanceId))
        {
            return;
        }

        var composite = dto.DeviceId + "#" + dto.InstanceId;
        if (string.Equals(composite, _identity.CompositeId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        OnUi(() =>
        {
            lock (_sync)
            {
                if (_byComposite.TryGetValue(composite, out var existing))
                {
                    existing.DeviceName = string.IsNullOrWhiteSpace(dto.DeviceName) ? existing.DeviceName : dto.DeviceName;
                    existing.User = dto.User ?? existing.User;
                    existing.AppVersion = dto.AppVersion ?? existing.AppVersion;
                    existing.TcpPort = dto.TcpPort;
                    existing.LastSeenUtc = DateTimeOffset.UtcNow;
                }
                else
                {
                    var device = Map(dto, DateTimeOffset.UtcNow);
                    _byComposite[composite] = device;
                    _devices.Add(device);
                }
            }
        });
    }

    private void HandleDeviceGone(string? composite)
    {
        if (string.IsNullOrWhiteSpace(composite))
        {
            return;
        }

        // The first lookup filters out unknown ids without queuing UI work. Removal rechecks on
        // the UI thread, since Prune or StopAsync may have removed the entry in between.
        ServerDevice? removed;
        lock (_sync)
        {
            _byComposite.TryGetValue(composite, out removed);
        }

        if (removed is null)
        {
            return;
        }

        OnUi(() =>
        {
            lock (_sync)
            {
                // The list entry is removed only if the index still held the key, keeping both
                // collections in step.
                if (_byComposite.Remove(composite))
                {
                    _devices.Remove(removed);
                }
            }
        });
    }

    private void HandleTransferInvite(Guid transferId, string? code, TransferMetadataDto? metadata, DevicePresenceDto? sender)
    {
        if (transferId == Guid.Empty || string.IsNullOrWhiteSpace(code) || metadata is null || sender is null)
        {
            return;
        }

        // The code is normalised like outgoing invites, and the sender is mapped to a fresh
        // ServerDevice, not the instance held in Devices. Invites whose IsValid is false are
        // dropped.
        var invite = new TransferInvite(transferId, code.Trim().ToUpperInvariant(), SignalRSignalingService.ToModel(metadata), Map(sender, DateTimeOffset.UtcNow));
        if (!invite.IsValid)
        {
            return;
        }

        // Raised on the hub callback thread; subscribers that touch UI must marshal themselves.
        TransferInviteReceived?.Invoke(this, invite);
    }

    private void HandleText(DevicePresenceDto? sender, string? text)
    {
        if (sender is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var message = new DeviceTextMessage(Map(sender, DateTimeOffset.UtcNow), text);
        TextReceived?.Invoke(this, message);
    }

    private void HandleChatInvite(string? roomId, DevicePresenceDto? peer)
    {
        if (string.IsNullOrWhiteSpace(roomId) || peer is null)
        {
            return;
        }

        var invite = new DeviceChatInvite(roomId, Map(peer, DateTimeOffset.UtcNow));
        if (!invite.IsValid)
        {
            return;
        }

        ChatInviteReceived?.Invoke(this, invite);
    }

    private void HandleChatMessage(string? roomId, DevicePresenceDto? sender, string? text)
    {
        if (string.IsNullOrWhiteSpace(roomId) || sender is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var message = new DeviceChatMessage(roomId, Map(sender, DateTimeOffset.UtcNow), text);
        if (!message.IsValid)
        {
            return;
        }

        ChatMessageReceived?.Invoke(this, message);
    }

    private void Prune()
    {
        // The comparison below is strict. Last seen at t=0 s, a prune at t=91 s gives a cutoff of
        // t=1 s and removes the device; at t=90 s it stays.
        var cutoff = DateTimeOffset.UtcNow - StaleDeviceTtl;
        List<ServerDevice> stale;
        lock (_sync)
        {
            // Entries leave the index immediately under the lock, so lookups stop finding them
            // before the UI list catches up.
            stale = _byComposite.Values.Where(d => d.LastSeenUtc < cutoff).ToList();
            foreach (var device in stale)
            {
                _byComposite.Remove(device.CompositeId);
            }
        }

        if (stale.Count == 0)
        {
            return;
        }

        OnUi(() =>
        {
            lock (_sync)
            {
                foreach (var device in stale)
                {
                    _devices.Remove(device);
                }
            }
        });
    }

    private void OnUi(Action action)
    {
        // Runs inline without a dispatcher or when already on the UI thread. Otherwise it queues,
        // and the TryEnqueue result is ignored, so a refused enqueue drops the action.
        if (_uiQueue is null || _uiQueue.HasThreadAccess)
        {
            action();
        }
        else
        {
            _ = _uiQueue.TryEnqueue(() => action());
        }
    }

    /// <summary>
    /// Fills defaults for missing data: a blank name becomes "Dispositivo", a blank platform
    /// "windows", and a null user or version an empty string.
    /// </summary>
    private static ServerDevice Map(DevicePresenceDto dto, DateTimeOffset lastSeen) => new()
    {
        DeviceId = dto.DeviceId,
        InstanceId = dto.InstanceId,
        DeviceName = string.IsNullOrWhiteSpace(dto.DeviceName) ? "Dispositivo" : dto.DeviceName,
        User = dto.User ?? string.Empty,
        Platform = string.IsNullOrWhiteSpace(dto.Platform) ? "windows" : dto.Platform,
        AppVersion = dto.AppVersion ?? string.Empty,
        TcpPort = dto.TcpPort,
        LastSeenUtc = lastSeen,
    };

    /// <summary>.NET exige esquemas http/https para URLs de hub, no ws/wss.</summary>
    private static string NormalizeUrl(string? url)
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
}
