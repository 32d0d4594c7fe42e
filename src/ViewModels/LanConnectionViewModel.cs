/*
 * Backs the view of one LAN connection: its chat history, files sent to the peer and file offers
 * received from it. Sending opens a new signaling link to the peer's address and TCP port, passes
 * it to the transfer service, and tracks the resulting session in Outgoing. Offers arrive through
 * a coordinator event shared by every connection; they are filtered by connection id and added to
 * Incoming on the UI dispatcher. A 250 ms dispatcher timer calls UpdateTimer on active sends and
 * receiving offers. Shutdown stops that timer and detaches from the coordinator, so it must be
 * called when the view closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Drametia.Infrastructure;
using Drametia.Protocol;
using Drametia.Models;
using Drametia.Services;
using Drametia.Services.Implementation;
using Drametia.ViewModels;

namespace Drametia.ViewModels;

/// <summary>Propuesta de archivo recibida en una conexión concreta.</summary>
public sealed record LanFileOfferForConnection(LanIncomingOffer Offer, LanConnection Connection);

public sealed partial class LanConnectionViewModel : ObservableObject
{
    private readonly IFileTransferService _transfer;
    private readonly LanTransferCoordinator _coordinator;
    private readonly DeviceIdentity _identity;
    private readonly IAuthService _auth;
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherQueueTimer? _timer;

    /// <summary>Transferencias enviadas por esta conexión.</summary>
    public ObservableCollection<OutgoingTransferItem> Outgoing { get; } = [];
    /// <summary>Propuestas de archivo recibidas por esta conexión.</summary>
    public ObservableCollection<IncomingOfferItem> Incoming { get; } = [];

    public LanConnectionViewModel(
        IFileTransferService transfer,
        LanTransferCoordinator coordinator,
        DeviceIdentity identity,
        IAuthService auth,
        LanConnection connection)
    {
        _transfer = transfer;
        _coordinator = coordinator;
        _identity = identity;
        _auth = auth;
        Connection = connection;
        // The queue comes from the constructing thread, so the view model must be built on a
        // thread that has a DispatcherQueue. Both the timer and the marshalling of offers depend
        // on it.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _timer = _dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        _timer.Tick += OnTimerTick;
        _timer?.Start();

        // Mantiene HasOutgoing/HasIncoming al día con cada Add/Remove.
        Outgoing.CollectionChanged += (_, _) => HasOutgoing = Outgoing.Count > 0;
        Incoming.CollectionChanged += (_, _) => HasIncoming = Incoming.Count > 0;

        // This event is raised for offers on all connections, not just this one. The handler keeps
        // the view model referenced until Shutdown unsubscribes it.
        _coordinator.FileOfferForConnection += OnFileOfferForConnection;
    }

    /// <summary>Conexión LAN con el equipo remoto.</summary>
    public LanConnection Connection { get; }
    public string Title => $"Conexión con {Connection.PeerLabel}";
    public string PeerInfo => $"{Connection.PeerLabel} · {Connection.RemoteAddress} · {Connection.RemoteTcpPort}";
    public ObservableCollection<LanChatMessage> Messages => Connection.Messages;

    [ObservableProperty] private string chatText = string.Empty;
    [ObservableProperty] private bool hasOutgoing;
    [ObservableProperty] private bool hasIncoming;

    [RelayCommand]
    private void SendChat()
    {
        var text = ChatText.Trim();
        // Text that is only whitespace is ignored. On a closed connection the method returns
        // early, so the typed text stays in the box.
        if (text.Length == 0 || !Connection.IsOpen) return;
        // The message is added to the history before sending. It therefore stays visible even if
        // SendChat throws, and the box is cleared in both cases.
        Messages.Add(new LanChatMessage
        {
            IsMine = true,
            Sender = _auth.Username ?? _identity.DeviceName,
            Text = text,
            Timestamp = DateTimeOffset.Now,
        });
        try { Connection.SendChat(text); }
        catch (Exception ex)
        {
            AppLogger.Debug($"No se pudo enviar el mensaje: {ex.Message}");
            NoticeCenter.Show("No se pudo enviar el mensaje a " + Connection.PeerLabel + ".");
        }
        ChatText = string.Empty;
    }

    /// <summary>Envía archivos o carpetas al par de esta conexión.</summary>
    public async Task StartSendAsync(System.Collections.Generic.IReadOnlyList<TransferFileInfo> files)
    {
        // An empty list or a closed connection returns without opening any link.
        if (files.Count == 0 || !Connection.IsOpen) return;
        try
        {
            // Each send opens its own signaling connection to the peer's TCP port. If
            // RemoteAddress is null, the host passed is an empty string.
            var signaling = await LanSignalingService.ConnectInitiatorAsync(
                Connection.RemoteAddress?.ToString() ?? string.Empty,
                Connection.RemoteTcpPort,
                Guid.Empty,
                _identity.DeviceName,
                _auth.Username ?? string.Empty,
                CancellationToken.None);
            var session = await _transfer.StartSendAsync(files, signaling: signaling);
            // The item is added only after the session has started. On failure the error is only
            // logged and nothing appears in Outgoing.
            Outgoing.Add(new OutgoingTransferItem(session, Connection.PeerLabel));
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo enviar al equipo conectado.", ex);
        }
    }

    [RelayCommand]
    private void CancelTransfer(OutgoingTransferItem? item)
    {
        if (item is null) return;
        // Cancelling goes through the transfer service by session, and the item stays in the list.
        _transfer.Cancel(item.Session);
    }

    [RelayCommand]
    private async Task AcceptIncoming(IncomingOfferItem? item)
    {
        // IsReceiving is set before the first await, so a repeated click on the same offer returns
        // here.
        if (item is null || item.IsReceiving) return;
        item.IsPending = false;
        item.IsReceiving = true;
        item.StatusText = "Esperando al emisor…";

        try
        {
            // The peer is told about the acceptance on the offer's own wire before any receive
            // starts. If that send fails, the wire is disposed and the item keeps the error text.
            item.Offer.Wire.Send(new LanMessage { Type = LanMessageType.Accept });
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"No se pudo notificar la aceptación: {ex.Message}");
            await item.Offer.Wire.DisposeAsync();
            item.IsReceiving = false;
            item.StatusText = $"Error: {ex.Message}";
            return;
        }

        try
        {
            // The responder signaling is built from the same offer. The receive is keyed by the
            // HumanCode in the offer's metadata.
            var responder = item.Offer.CreateResponderSignaling(_identity.DeviceName, _auth.Username ?? string.Empty);
            var session = await _transfer.StartReceiveAsync(item.Offer.Metadata.HumanCode, signaling: responder);
            item.Session = session;
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo iniciar la recepción.", ex);
            item.IsReceiving = false;
            item.IsFailed = true;
            item.StatusText = $"Error: {ex.Message}";
            OnPropertyChanged(nameof(item.IsActive));
        }
    }

    [RelayCommand]
    private void RejectIncoming(IncomingOfferItem? item)
    {
        // Once receiving has started, a reject is ignored. A failure to send the reject is
        // swallowed, and the wire is then disposed without waiting.
        if (item is null || item.IsReceiving) return;
        item.IsPending = false;
        item.IsRejected = true;
        item.IsCancelled = true;
        item.StatusText = "Rechazado.";
        OnPropertyChanged(nameof(item.IsActive));
        try
        {
            item.Offer.Wire.Send(new LanMessage { Type = LanMessageType.Reject, Reason = "Rechazado por el destinatario." });
        }
        catch
        {
            // ignored
        }

        _ = item.Offer.Wire.DisposeAsync();
    }

    private void OnFileOfferForConnection(object? sender, LanFileOfferForConnection e)
    {
        // Offers for other connections are dropped here.
        if (e.Connection.ConnectionId != Connection.ConnectionId) return;
        var offer = e.Offer;
        // On the UI thread the offer is added right away; from any other thread it is queued. If
        // TryEnqueue returns false, the offer is not added.
        if (_dispatcher.HasThreadAccess)
        {
            AddIncomingOffer(offer);
            return;
        }

        _ = _dispatcher.TryEnqueue(() => AddIncomingOffer(offer));
    }

    private void AddIncomingOffer(LanIncomingOffer offer)
    {
        Incoming.Add(new IncomingOfferItem(offer, Connection.PeerLabel));
    }

    private void OnTimerTick(DispatcherQueueTimer sender, object args)
    {
        // Only sends that are still active and offers currently receiving get their timers
        // refreshed.
        foreach (var outgoing in Outgoing)
        {
            if (outgoing.IsActive)
            {
                outgoing.UpdateTimer();
            }
        }

        foreach (var incoming in Incoming)
        {
            if (incoming.IsReceiving)
            {
                incoming.UpdateTimer();
            }
        }
    }

    /// <summary>Libera eventos y detiene el temporizador al cerrar la pestaña.</summary>
    public void Shutdown()
    {
        // After this call no new offers reach this view model and the timer stops ticking.
        _timer?.Stop();
        _coordinator.FileOfferForConnection -= OnFileOfferForConnection;
    }
}
