/*
 * Drives the LAN radar screen: it mirrors the discovery and server-presence device lists into
 * flags the view can bind to, and sends files or text to a chosen device. Only one send runs at a
 * time, and extra requests wait in a FIFO queue. Text goes straight through the connection
 * service. File sends open a signaling link and start a transfer session, which a 250 ms UI timer
 * then polls for progress until it reaches a terminal state. Every path that ends a send calls
 * SendNextPending, so the queue drains one item after another. Separate commands handle visibility
 * (saved settings, announce flag, TCP listener) and firewall status and repair.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;
using Drametia.Services.Implementation;

namespace Drametia.ViewModels;

/// <summary>
/// ViewModel del radar LAN: lista dispositivos descubiertos en tiempo real y permite
/// conectarse o enviarles archivos y texto.
/// </summary>
public sealed partial class LanDiscoveryViewModel : ObservableObject
{
    private readonly ILanDiscoveryService _discovery;
    private readonly IServerPresenceService _presence;
    private readonly IFileTransferService _transfer;
    private readonly LanConnectionService _connections;
    private readonly LanIncomingListener _listener;
    private readonly IAuthService _auth;
    private readonly DeviceIdentity _identity;
    private readonly FirewallRuleService _firewall;
    private readonly AppSettings _settings;
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Time of the previous progress tick. MinValue means no sample has been taken yet, so the
    /// first tick after StartProgressTimer reports no speed.
    /// </summary>
    private DateTimeOffset _lastTick = DateTimeOffset.MinValue;

    public ReadOnlyObservableCollection<LanDevice> Devices => _discovery.Devices;
    public ReadOnlyObservableCollection<ServerDevice> ServerDevices => _presence.Devices;

    [ObservableProperty] private bool hasServerDevices;
    [ObservableProperty] private bool isDiscovering;
    [ObservableProperty] private bool hasDevices;
    [ObservableProperty] private string statusText = "Buscando dispositivos en esta red WiFi…";
    [ObservableProperty] private bool isSendingActive;
    [ObservableProperty] private string sendTargetText = string.Empty;
    [ObservableProperty] private string progressText = string.Empty;
    [ObservableProperty] private string speedText = string.Empty;
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private string firewallStatusText = string.Empty;
    [ObservableProperty] private bool hasFirewallConflict;
    [ObservableProperty] private bool isFirewallBusy;

    /// <summary>Selección/contenido enviado a dispositivos del radar (por clic en tarjeta tras seleccionar/escribir).</summary>
    [ObservableProperty] private IReadOnlyList<TransferFileInfo>? sendSelection;

    /// <summary>Texto pendiente de enviar.</summary>
    [ObservableProperty] private string pendingText = string.Empty;

    /// <summary>Indica si el envío debe ir acompañado de un PIN.</summary>
    [ObservableProperty] private bool pinRequired;

    /// <summary>PIN que se envía cuando <see cref="PinRequired"/> está activo.</summary>
    [ObservableProperty] private string pinCode = string.Empty;

    /// <summary>
    /// Computed property with no backing field, so OnSendSelectionChanged and OnPendingTextChanged
    /// raise its change notification by hand.
    /// </summary>
    public bool HasPendingContent =>
        (SendSelection is { Count: > 0 }) || !string.IsNullOrWhiteSpace(PendingText);

    public string PendingContentLabel
    {
        get
        {
            // Text wins over files, which matches SendContentCoreAsync. With both text and three
            // files present, the label is "Enviar texto".
            if (!string.IsNullOrWhiteSpace(PendingText)) return "Enviar texto";
            if (SendSelection is { Count: > 0 }) return $"Enviar {SendSelection.Count} archivo(s)";
            return string.Empty;
        }
    }

    /// <summary>Este equipo como receptor (aparece visible en otros radares).</summary>
    public string LocalDeviceInfo => $"Este equipo: {_identity.DeviceName} · {_discovery.LocalTcpPort}";

    /// <summary>
    /// true = este equipo se anuncia por LAN y otros pueden encontrarme.
    /// false = modo Invisible: sigo buscando y puedo enviar, pero no aparezco en otras listas.
    /// </summary>
    [ObservableProperty] private bool isVisible;

    public string VisibilityStatusText => IsVisible
        ? "Visible: otros equipos pueden encontrarte y enviarte archivos."
        : "Oculto: puedes buscar y enviar, pero no aparecerás en las listas de otros.";

    /// <summary>Arranca/detiene el listener TCP según la visibilidad.</summary>
    private async Task ApplyListenerStateAsync(bool visible)
    {
        try
        {
            if (visible)
            {
                // Starts the listener only when it is not already running. Stop is called without
                // that check.
                if (!_listener.IsRunning)
                    await _listener.StartAsync();
            }
            else
            {
                _listener.Stop();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo cambiar el listener LAN.", ex);
            // Failures are logged and shown in the status line rather than rethrown, because
            // callers discard this task.
            StatusText = "No se pudo cambiar el modo de recepción: " + ex.Message;
        }
    }

    /// <summary>Cola de envíos pendientes a dispositivos descubiertos.</summary>
    private readonly Queue<(LanDevice Device, IReadOnlyList<TransferFileInfo>? Files, string? Text)> _pendingQueue = new();

    /// <summary>
    /// Both queue properties are computed from _pendingQueue. Each enqueue, dequeue or clear must
    /// raise their change notifications by hand.
    /// </summary>
    public bool HasPendingQueue => _pendingQueue.Count > 0;
    public string PendingQueueLabel => _pendingQueue.Count > 0 ? $"{_pendingQueue.Count} envío(s) en cola" : string.Empty;

    public LanDiscoveryViewModel(
        ILanDiscoveryService discovery,
        IServerPresenceService presence,
        IFileTransferService transfer,
        LanConnectionService connections,
        LanIncomingListener listener,
        IAuthService auth,
        DeviceIdentity identity,
        FirewallRuleService firewall,
        AppSettings settings)
    {
        _discovery = discovery;
        _presence = presence;
        _transfer = transfer;
        _connections = connections;
        _listener = listener;
        _auth = auth;
        _identity = identity;
        _firewall = firewall;
        _settings = settings;
        // The timer is created from this queue, so the view model has to be built on a thread that
        // has a dispatcher queue, usually the UI thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        // Assigned after all services are stored. The generated setter runs OnIsVisibleChanged
        // only when the value differs from the default false, and that handler saves settings and
        // touches the discovery service and listener.
        IsVisible = settings.LanVisible;

        ((INotifyCollectionChanged)_discovery.Devices).CollectionChanged += (_, _) =>
        {
            HasDevices = _discovery.Devices.Count > 0;
            // Discovering means the service is running and nothing has been found yet. As soon as
            // one device appears, the searching state goes away.
            IsDiscovering = _discovery.IsRunning && _discovery.Devices.Count == 0;
        };

        ((INotifyCollectionChanged)_presence.Devices).CollectionChanged += (_, _) =>
        {
            HasServerDevices = _presence.Devices.Count > 0;
        };

        _timer = _dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        _timer.Tick += OnTimerTick;
    }

    public void OnViewActivated()
    {
        // Recomputed on activation because collection events only fire on changes, and the service
        // may have started or stopped while the view was hidden.
        IsDiscovering = _discovery.IsRunning && _discovery.Devices.Count == 0;
        if (IsDiscovering)
            StatusText = "Buscando dispositivos en esta red WiFi…";
        _discovery.ScanNow();
        RefreshFirewallStatus();
    }

    [RelayCommand]
    private async Task RepairNetwork()
    {
        await RunFirewallActionAsync(() => _firewall.RepairAsync());
    }

    private async Task RunFirewallActionAsync(Func<Task<FirewallOpResult>> action)
    {
        // Re-entry guard: a second repair request is ignored while one is in progress.
        if (IsFirewallBusy) return;
        IsFirewallBusy = true;
        string? error = null;
        try
        {
            var result = await action();
            if (!result.Ok) error = "Permisos de red: " + result.Error;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error gestionando las reglas del firewall.", ex);
            error = "Permisos de red: " + ex.Message;
        }
        finally
        {
            // Refreshes the generic status first, then lets a captured error message overwrite
            // FirewallStatusText. The busy flag is cleared last, whether the action succeeds,
            // fails or throws.
            RefreshFirewallStatus();
            // El motivo del fallo queda a la vista en lugar del estado genérico.
            if (error is not null) FirewallStatusText = error;
            IsFirewallBusy = false;
        }
    }

    private void RefreshFirewallStatus()
    {
        var status = _firewall.GetStatus();
        // A Blocked state counts as a conflict even when the service itself reports no conflict.
        HasFirewallConflict = status.HasConflict || status.State == FirewallAccessState.Blocked;
        FirewallStatusText = status.State switch
        {
            FirewallAccessState.Allowed => "Permitido en la red privada.",
            FirewallAccessState.Blocked => "El firewall está bloqueando la entrada; pulsa «Reparar».",
            _ => "La regla de entrada de red privada se configura automáticamente al arrancar.",
        };
    }

    [RelayCommand]
    private void Refresh()
    {
        StatusText = _discovery.IsRunning ? "Escaneando la red…" : "El descubrimiento no está activo.";
        _discovery.ScanNow();
    }

    [RelayCommand]
    private async Task Connect(LanDevice? device)
    {
        if (device is null) return;
        StatusText = "Solicitando conexión con " + device.DeviceName + "…";
        try
        {
            // No cancellation token is used, so the attempt runs until the connection service
            // completes or throws.
            await _connections.ConnectAsync(device.IpAddress, device.TcpPort, CancellationToken.None);
            StatusText = "Conexión con " + device.DeviceName + " establecida.";
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo conectar con el dispositivo LAN.", ex);
            StatusText = "No se pudo conectar: " + ex.Message;
        }
    }

    /// <summary>Envía archivos a un dispositivo descubiertos por LAN (signaling-only, PIN opcional).</summary>
    public async Task SendFilesToAsync(LanDevice device, IReadOnlyList<TransferFileInfo> files)
    {
        // A second call while a send is active is rejected outright, not queued. Queuing happens
        // only in SendContentToAsync.
        if (IsSendingActive) { StatusText = "Ya hay un envío en curso."; return; }
        if (files.Count == 0) return;
        AppLogger.Info($"[LAN-Send] Iniciando envío de {files.Count} archivo(s) a {device.DeviceName} ({device.IpAddress}:{device.TcpPort}).");
        IsSendingActive = true;
        SendTargetText = device.DeviceName;
        StatusText = $"Conectando con {device.DeviceName} ({device.IpAddress})…";

        try
        {
            var signaling = await LanSignalingService.ConnectInitiatorAsync(
                device.IpAddress, device.TcpPort, Guid.Empty, _identity.DeviceName, _auth.Username ?? string.Empty, CancellationToken.None);
            AppLogger.Info($"[LAN-Send] Conexión TCP establecida con {device.IpAddress}:{device.TcpPort}.");
            // The PIN is attached only when PinRequired is on and PinCode is not blank, and it is
            // trimmed. " 1234 " is sent as "1234". Otherwise the pin is null.
            signaling.Pin = PinRequired && !string.IsNullOrWhiteSpace(PinCode) ? PinCode.Trim() : null;
            _session = await _transfer.StartSendAsync(files, null, CancellationToken.None, signaling);
            AppLogger.Info($"[LAN-Send] Transferencia creada: {_session.Metadata.TransferId} (HumanCode={_session.Metadata.HumanCode}).");
            StatusText = $"Enviando {files.Count} archivo(s) a {device.DeviceName}…";
            // From here on, completion is detected by OnTimerTick, not by this method, so
            // IsSendingActive stays true after it returns.
            StartProgressTimer();
        }
        catch (Exception ex)
        {
            AppLogger.Error("[LAN-Send] No se pudo enviar al dispositivo LAN.", ex);
            StatusText = "No se pudo enviar: " + ex.Message;
            // On failure, the send state is reset and the next queued item is started, so one
            // failed device does not stall the queue.
            IsSendingActive = false;
            _session = null;
            _lastBytes = 0;
            SendNextPending();
        }
    }

    /// <summary>Envía el contenido pendiente (archivos o texto) a un dispositivo del radar.</summary>
    public async Task SendContentToAsync(LanDevice device)
    {
        if (device is null) return;
        // Snapshots the current selection and text, so a queued item keeps the content that was
        // pending when it was requested.
        var files = SendSelection;
        var text = PendingText;

        // Cola: si ya hay un envío en curso, encolar
        if (IsSendingActive)
        {
            _pendingQueue.Enqueue((device, files, text));
            StatusText = $"{PendingContentLabel} → {device.DeviceName}: en cola (hay un envío en curso).";
            OnPropertyChanged(nameof(HasPendingQueue));
            OnPropertyChanged(nameof(PendingQueueLabel));
            return;
        }

        await SendContentCoreAsync(device, files, text);
    }

    private async Task SendContentCoreAsync(LanDevice device, IReadOnlyList<TransferFileInfo>? files, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Text takes priority. When both text and files are present, only the text is sent for
            // this item.
            await SendTextAsync(device, text);
            return;
        }
        if (files is { Count: > 0 })
            await SendFilesToAsync(device, files);
    }

    /// <summary>
    /// Sets IsSendingActive itself without checking it. The check-and-queue decision lives in
    /// SendContentToAsync.
    /// </summary>
    public async Task SendTextAsync(LanDevice device, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        IsSendingActive = true;
        SendTargetText = device.DeviceName;
        StatusText = $"Enviando texto a {device.DeviceName}…";
        try
        {
            await _connections.SendTextAsync(device.IpAddress, device.TcpPort, text, CancellationToken.None);
            StatusText = $"Texto enviado a {device.DeviceName}.";
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo enviar el texto.", ex);
            StatusText = "No se pudo enviar el texto: " + ex.Message;
        }
        finally
        {
            IsSendingActive = false;
            SendTargetText = string.Empty;
            // The finally block clears the busy state and pending content, then starts the next
            // queued item, whether the text was delivered or failed.
            ConsumePendingContent();
            SendNextPending();
        }
    }

    /// <summary>Arranca el siguiente envío de la cola, si lo hay.</summary>
    private void SendNextPending()
    {
        // Dequeues only one item. Each send, when it finishes, calls this method again, so the
        // queue is processed one item at a time.
        if (_pendingQueue.Count == 0) return;
        var next = _pendingQueue.Dequeue();
        OnPropertyChanged(nameof(HasPendingQueue));
        OnPropertyChanged(nameof(PendingQueueLabel));
        // Fire-and-forget: the task is discarded. SendTextAsync and SendFilesToAsync catch their
        // own exceptions around the network work and report them through StatusText.
        _ = SendContentCoreAsync(next.Device, next.Files, next.Text);
    }

    private void ConsumePendingContent()
    {
        SendSelection = null;
        // Stores null in a non-nullable string. HasPendingContent and PendingContentLabel use
        // IsNullOrWhiteSpace, so null reads as empty.
        PendingText = null!;
        OnPropertyChanged(nameof(HasPendingContent));
        OnPropertyChanged(nameof(PendingContentLabel));
    }

    [RelayCommand]
    private void CancelPending()
    {
        // Clears both the queue and the composed content, along with the PIN settings, but leaves
        // any transfer already in progress running.
        _pendingQueue.Clear();
        PinRequired = false;
        PinCode = string.Empty;
        ConsumePendingContent();
        OnPropertyChanged(nameof(HasPendingQueue));
        OnPropertyChanged(nameof(PendingQueueLabel));
        StatusText = "Contenido pendiente descartado.";
    }

    /// <summary>Cancela la transferencia en curso, vacía la cola y detiene el timer.</summary>
    public void StopSending()
    {
        // Cancels the active session through the transfer service, then stops polling so
        // OnTimerTick cannot act on a session that is being discarded.
        if (_session is not null)
            _transfer.Cancel(_session);
        _timer?.Stop();
        _pendingQueue.Clear();
        IsSendingActive = false;
        _session = null;
        OnPropertyChanged(nameof(HasPendingQueue));
        OnPropertyChanged(nameof(PendingQueueLabel));
    }

    private TransferSession? _session;
    private long _lastBytes;

    /// <summary>
    /// Resets the byte and time baselines so speed from a previous transfer does not carry into the
    /// first sample of this one.
    /// </summary>
    private void StartProgressTimer()
    {
        _lastBytes = 0;
        _lastTick = DateTimeOffset.MinValue;
        _timer?.Start();
    }

    private void OnTimerTick(object? sender, object e)
    {
        // A null session means no file transfer is being tracked. Ticks after StopSending or
        // completion do nothing.
        if (_session is null) return;

        var now = DateTimeOffset.UtcNow;
        var snapshot = _session;

        long transferred, total, speed = 0;
        string currentFile;
        TransferState state;
        // Reads all progress fields under the session's Sync lock, so transferred bytes, total,
        // current file and state come from one consistent moment.
        lock (snapshot.Sync)
        {
            transferred = snapshot.Progress.TransferredBytes;
            total       = snapshot.Progress.TotalBytes;
            currentFile = snapshot.Progress.CurrentFile;
            state       = snapshot.State;

            if (_lastTick != DateTimeOffset.MinValue)
            {
                var elapsed = (now - _lastTick).TotalSeconds;
                // Speed is bytes since the last tick divided by elapsed seconds, and only when at
                // least 0.25 s has passed. Moving 524,288 bytes in 0.5 s gives 1,048,576 B/s,
                // shown as "1 MB/s".
                if (elapsed >= 0.25)
                    speed = (long)((transferred - _lastBytes) / elapsed);
            }
        }

        _lastBytes = transferred;
        _lastTick  = now;

        // Clamped to 100, and 0 when the total is unknown or zero. 512 of 2048 bytes gives 25.
        ProgressPercent = total > 0 ? Math.Min(100.0, transferred * 100.0 / total) : 0;
        ProgressText    = FormatBytes(transferred) + " / " + FormatBytes(total);
        // A zero or negative speed hides the speed text instead of showing "0 B/s".
        SpeedText       = speed > 0 ? FormatBytes(speed) + "/s" : string.Empty;

        // Completed, Error and Cancelled are the terminal states. Any of them ends polling and
        // frees the sender for the next queued item.
        if (state is TransferState.Completed or TransferState.Error or TransferState.Cancelled)
        {
            // Keeps a reference before _session is cleared, so the status message can still read
            // the file count and error text.
            var finishedSession = _session!;
            _timer?.Stop();
            _session          = null;
            IsSendingActive   = false;
            SendTargetText    = string.Empty;
            ConsumePendingContent();

            StatusText = state switch
            {
                TransferState.Completed => $"Envío de {finishedSession.Metadata.Files.Count} archivo(s) completado.",
                TransferState.Error     => "Envío fallido: " + (finishedSession.ErrorMessage ?? "error desconocido"),
                _                       => "Envío cancelado.",
            };

            // Dequeue next pending send if any
            SendNextPending();
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or the units reach TB. 1536 becomes
        // "1.5 KB", 500 stays "500 B", and larger values stay in TB.
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        // Bytes are shown as whole numbers. Larger units keep at most one decimal.
        return i == 0 ? $"{value:0} {units[i]}" : $"{value:0.#} {units[i]}";
    }

    partial void OnSendSelectionChanged(IReadOnlyList<TransferFileInfo>? value)
    {
        OnPropertyChanged(nameof(HasPendingContent));
        OnPropertyChanged(nameof(PendingContentLabel));
    }

    partial void OnPendingTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasPendingContent));
        OnPropertyChanged(nameof(PendingContentLabel));
    }

    partial void OnPinRequiredChanged(bool value)
    {
        // Switching the PIN off also clears the code, so a stale PIN is not sent if it is switched
        // back on.
        if (!value) { PinCode = string.Empty; }
    }

    partial void OnIsVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(VisibilityStatusText));

        // Persistir inmediatamente y aplicar el anuncio y el listener.
        try
        {
            // Saves the new visibility first, then turns discovery announcements on or off. The
            // listener change runs without being awaited and reports its own errors.
            _settings.LanVisible = value;
            SettingsLoader.Save(_settings);
            _discovery.AnnounceEnabled = value;
            _ = ApplyListenerStateAsync(value);
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo cambiar la visibilidad LAN.", ex);
            StatusText = "No se pudo cambiar la visibilidad: " + ex.Message;
        }
    }
}
