/*
 * Finds other app instances on the local network over UDP and keeps a live list of them.
 * StartAsync binds the socket, then runs a receive loop and an announce/cleanup loop on the thread
 * pool and sends an initial Query. Received Announce and Query messages add or refresh entries,
 * Bye removes one, and entries not refreshed within TtlSeconds expire. Every change to the list is
 * posted to the synchronization context captured at start and done under _sync, so a UI bound to
 * Devices sees it on its own thread.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Descubrimiento LAN por UDP: anuncia este equipo cada <c>AnnounceIntervalSeconds</c> (si
/// <see cref="AnnounceEnabled"/>), responde a las consultas y olvida a los equipos que no se
/// anuncian en <c>TtlSeconds</c> o que se despiden con Bye. Los anuncios y consultas van a
/// <c>TargetAddress</c>:<c>TargetPort</c> (de la configuración).
/// </summary>
public sealed class LanDiscoveryService : ILanDiscoveryService
{
    private readonly LanDiscoverySettings _settings;
    private readonly DeviceIdentity _identity;
    private readonly IAuthService _auth;
    /// <summary>
    /// Mutated only inside OnUi callbacks while holding _sync; callers see it through the read-only
    /// Devices wrapper.
    /// </summary>
    private readonly ObservableCollection<LanDevice> _devices = new();
    private readonly object _sync = new();
    /// <summary>
    /// Captured in StartAsync; when null, list updates run directly on the loop thread instead of
    /// being posted.
    /// </summary>
    private SynchronizationContext? _ui;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public LanDiscoveryService(AppSettings settings, DeviceIdentity identity, IAuthService auth)
    {
        _settings = settings.LanDiscovery;
        _identity = identity;
        _auth = auth;
        Devices = new ReadOnlyObservableCollection<LanDevice>(_devices);
    }

    /// <summary>
    /// _cts is assigned only after the socket binds, so a failed start leaves the service reported
    /// as stopped.
    /// </summary>
    public bool IsRunning => _cts is not null;
    public bool AnnounceEnabled { get; set; } = true;
    public ReadOnlyObservableCollection<LanDevice> Devices { get; }
    public int LocalTcpPort => _settings.TcpPort;
    public event EventHandler<LanDevice>? DeviceLost;

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_cts is not null) return Task.CompletedTask;
        _ui = SynchronizationContext.Current;
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            // Address reuse is set before Bind so another process can bind the same discovery
            // port.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, _settings.UdpPort));
            _udp = udp;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"No se pudo abrir el puerto UDP de descubrimiento ({_settings.UdpPort}).", ex);
            // On a bind failure the error is logged and swallowed: no loops start and _cts stays
            // null.
            udp?.Dispose();
            return Task.CompletedTask;
        }
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ReceiveLoopAsync(_udp, _cts.Token));
        _ = Task.Run(() => AnnounceLoopAsync(_cts.Token));
        // An immediate Query makes peers answer now instead of waiting for their next announce
        // interval.
        Send(LanMessageType.Query);
        AppLogger.Info($"Descubrimiento LAN activo en UDP {_settings.UdpPort}.");
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        var cts = _cts;
        if (cts is null) return Task.CompletedTask;
        // Bye is sent before the socket is disposed, because Send silently does nothing once _udp
        // is null.
        if (AnnounceEnabled) Send(LanMessageType.Bye);
        // Clearing _cts before cancelling makes IsRunning false at once; the receive loop then
        // exits through cancellation or ObjectDisposedException.
        _cts = null;
        cts.Cancel();
        _udp?.Dispose();
        _udp = null;
        return Task.CompletedTask;
    }

    public void ScanNow()
    {
        if (IsRunning) Send(LanMessageType.Query);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task AnnounceLoopAsync(CancellationToken ct)
    {
        // Both intervals are clamped to at least one second, so a zero or negative setting cannot
        // make the loop spin.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _settings.AnnounceIntervalSeconds));
        var cleanup = TimeSpan.FromSeconds(Math.Max(1, _settings.CleanupIntervalSeconds));
        // MinValue makes the first pass announce immediately.
        var nextAnnounce = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            if (DateTimeOffset.UtcNow >= nextAnnounce)
            {
                if (AnnounceEnabled) Send(LanMessageType.Announce);
                nextAnnounce = DateTimeOffset.UtcNow + interval;
            }
            RemoveExpired();
            // Sleeps for the shorter interval. Example: interval 5 s and cleanup 2 s, announce at
            // t=0 sets next to 5; wakes at 2 and 4 only expire entries, and the next announce
            // happens at 6.
            try { await Task.Delay(cleanup < interval ? cleanup : interval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try { result = await udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                AppLogger.Debug("Error recibiendo datagrama LAN: " + ex.Message);
                // A socket error skips one receive instead of ending the loop.
                continue;
            }

            LanMessage? msg;
            try { msg = JsonSerializer.Deserialize(result.Buffer, LanMessagesJsonContext.Default.LanMessage); }
            catch (JsonException) { continue; }
            if (msg is null || string.IsNullOrEmpty(msg.DeviceId) || string.IsNullOrEmpty(msg.InstanceId)) continue;
            // Only this exact instance is ignored; another instance on the same device still
            // appears because its InstanceId differs.
            if (msg.DeviceId == _identity.DeviceId && msg.InstanceId == _identity.InstanceId) continue;

            switch (msg.Type)
            {
                case LanMessageType.Announce:
                    Upsert(msg, result.RemoteEndPoint.Address);
                    break;
                case LanMessageType.Query:
                    Upsert(msg, result.RemoteEndPoint.Address);
                    // The reply goes straight to the querier's endpoint, not to the configured
                    // target.
                    if (AnnounceEnabled) Send(LanMessageType.Announce, result.RemoteEndPoint);
                    break;
                case LanMessageType.Bye:
                    // Builds the same DeviceId#InstanceId key that Upsert uses.
                    Remove(msg.DeviceId + "#" + msg.InstanceId);
                    break;
            }
        }
    }

    /// <summary>Una consulta también dice quién pregunta; solo cuenta si ese equipo está visible (TcpPort &gt; 0).</summary>
    private void Upsert(LanMessage msg, IPAddress address)
    {
        // Senders with announcing disabled send TcpPort 0, so their queries are answered but they
        // never enter the list.
        if (msg.TcpPort <= 0) return;
        var composite = msg.DeviceId + "#" + msg.InstanceId;
        OnUi(() =>
        {
            lock (_sync)
            {
                var existing = _devices.FirstOrDefault(d => d.CompositeId == composite);
                // If nothing but the timestamp changed, only LastSeenUtc is refreshed; otherwise
                // the whole entry is replaced so bound views get a collection change.
                if (existing is not null && existing.DeviceName == (msg.DeviceName ?? string.Empty) && existing.TcpPort == msg.TcpPort
                    && existing.IpAddress == address.ToString() && existing.User == (msg.User ?? string.Empty))
                {
                    existing.LastSeenUtc = DateTimeOffset.UtcNow;
                    return;
                }
                var device = new LanDevice
                {
                    DeviceId = msg.DeviceId!,
                    InstanceId = msg.InstanceId!,
                    DeviceName = msg.DeviceName ?? string.Empty,
                    User = msg.User ?? string.Empty,
                    Platform = msg.Platform ?? "windows",
                    TcpPort = msg.TcpPort,
                    IpAddress = address.ToString(),
                    AppVersion = msg.AppVersion ?? string.Empty,
                    LastSeenUtc = DateTimeOffset.UtcNow,
                };
                if (existing is null) _devices.Add(device);
                else _devices[_devices.IndexOf(existing)] = device;
            }
        });
    }

    private void Remove(string composite)
    {
        OnUi(() =>
        {
            LanDevice? gone;
            lock (_sync)
            {
                gone = _devices.FirstOrDefault(d => d.CompositeId == composite);
                if (gone is not null) _devices.Remove(gone);
            }
            // Raised outside the lock, and only for entries that were actually present.
            if (gone is not null) DeviceLost?.Invoke(this, gone);
        });
    }

    private void RemoveExpired()
    {
        // Example: with TtlSeconds 15, any device last seen more than 15 s ago is removed.
        var limit = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(_settings.TtlSeconds);
        List<string> expired;
        // The expired keys are snapshotted under the lock; removal is posted through OnUi, so it
        // may happen later.
        lock (_sync) expired = _devices.Where(d => d.LastSeenUtc < limit).Select(d => d.CompositeId).ToList();
        foreach (var composite in expired) Remove(composite);
    }

    private void Send(LanMessageType type, IPEndPoint? to = null)
    {
        var udp = _udp;
        if (udp is null) return;
        // A TargetPort of zero or less falls back to the port this service listens on.
        var target = to ?? new IPEndPoint(IPAddress.Parse(_settings.TargetAddress),
            _settings.TargetPort > 0 ? _settings.TargetPort : _settings.UdpPort);
        var msg = new LanMessage
        {
            Type = type,
            DeviceId = _identity.DeviceId,
            InstanceId = _identity.InstanceId,
            DeviceName = _identity.DeviceName,
            User = _auth.Username ?? string.Empty,
            Platform = "windows",
            AppVersion = _identity.VersionDisplay,
            TcpPort = AnnounceEnabled ? _settings.TcpPort : 0,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        try
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(msg, LanMessagesJsonContext.Default.LanMessage);
            udp.Send(bytes, bytes.Length, target);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            AppLogger.Debug($"No se pudo enviar {type} por UDP: {ex.Message}");
        }
    }

    private void OnUi(Action action)
    {
        var ui = _ui;
        // Post queues the action asynchronously, so the change is not visible yet when this method
        // returns.
        if (ui is null) action();
        else ui.Post(_ => action(), null);
    }
}
