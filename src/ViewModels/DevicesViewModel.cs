/*
 * Drives the device sharing screen. It exposes the presence service's device list and holds either
 * text or chosen files waiting for a target. When a device is picked, it sends the text, or
 * otherwise the files. Files go through a code-based session from the transfer service, and the
 * presence service then invites the device with that session's id, human code and metadata. Chats
 * are opened through the presence service, and the returned room is handed to the coordinator.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;
using Drametia.Services.Implementation;

namespace Drametia.ViewModels;

/// <summary>
/// «Compartir»: los otros dispositivos en línea del usuario. Envía archivos (invitación a una
/// transferencia por código), un texto corto o abre un chat.
/// </summary>
public sealed partial class DevicesViewModel : ObservableObject
{
    private readonly IServerPresenceService _presence;
    private readonly IFileTransferService _transfer;
    private readonly ServerDeviceCoordinator _coordinator;
    /// <summary>
    /// Session from the latest SendFilesToAsync call, replaced on every send, so StopSending
    /// reaches only that one.
    /// </summary>
    private TransferSession? _session;

    public DevicesViewModel(IServerPresenceService presence, IFileTransferService transfer, ServerDeviceCoordinator coordinator)
    {
        _presence = presence;
        _transfer = transfer;
        _coordinator = coordinator;
    }

    public ReadOnlyObservableCollection<ServerDevice> Devices => _presence.Devices;

    /// <summary>Archivos elegidos que se enviarán al pulsar un dispositivo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingContent))]
    private IReadOnlyList<TransferFileInfo>? _sendSelection;

    /// <summary>Texto pendiente de enviar al pulsar un dispositivo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingContent))]
    private string _pendingText = string.Empty;

    /// <summary>
    /// Both backing fields notify this property, so the view re-evaluates it when either changes.
    /// For example, PendingText "  " with no files gives false.
    /// </summary>
    public bool HasPendingContent => SendSelection is { Count: > 0 } || !string.IsNullOrWhiteSpace(PendingText);

    public void OnViewActivated()
    {
        // The start task is discarded, so nothing here awaits it or observes its failure. The
        // IsRunning check keeps repeated activations from starting it again once it runs.
        if (!_presence.IsRunning) _ = _presence.StartAsync();
    }

    /// <summary>Envía lo pendiente (texto o archivos) al dispositivo.</summary>
    public async Task SendContentToAsync(ServerDevice device)
    {
        // Both pending values are read and cleared before any await. The selection is therefore
        // consumed even when sending fails, and a second tap during the await finds nothing to
        // send.
        var text = PendingText;
        var files = SendSelection;
        PendingText = string.Empty;
        SendSelection = null;
        // Text wins: if text and files were both pending, only the text goes out and the files are
        // dropped, because both were already cleared.
        if (!string.IsNullOrWhiteSpace(text))
        {
            bool sent = await _presence.SendTextToAsync(device, text);
            NoticeCenter.Show(sent ? $"Texto enviado a {device.DisplayLabel}." : $"{device.DisplayLabel} ya no está conectado.");
            return;
        }
        if (files is { Count: > 0 }) await SendFilesToAsync(device, files);
    }

    /// <summary>Crea la transferencia por código e invita al dispositivo a recibirla.</summary>
    public async Task SendFilesToAsync(ServerDevice device, IReadOnlyList<TransferFileInfo> files)
    {
        try
        {
            // Any exception from starting the session or from the invite lands in the catch below
            // and is shown to the user with its message.
            var session = await _transfer.StartSendAsync(files);
            _session = session;
            var metadata = session.Metadata;
            // A false result means the target is no longer reachable. The session just started is
            // then cancelled instead of waiting for a receiver.
            if (await _presence.InviteTransferAsync(device, metadata.TransferId, metadata.HumanCode, metadata))
            {
                NoticeCenter.Show($"Enviando {files.Count} archivo(s) a {device.DisplayLabel} (código {metadata.HumanCode}).");
            }
            else
            {
                _transfer.Cancel(session);
                NoticeCenter.Show($"{device.DisplayLabel} ya no está conectado.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo enviar al dispositivo.", ex);
            NoticeCenter.Show("No se pudo enviar: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task OpenChatAsync(ServerDevice? device)
    {
        // The command may run without a parameter; a null device does nothing.
        if (device is null) return;
        try
        {
            var roomId = await _presence.StartChatAsync(device);
            // An empty or whitespace room id opens nothing and shows no notice.
            if (!string.IsNullOrWhiteSpace(roomId)) _coordinator.OpenChat(roomId, device);
        }
        catch (Exception ex)
        {
            // Unlike sending, this path logs only the message text, not the exception.
            AppLogger.Warn("No se pudo abrir el chat: " + ex.Message);
            NoticeCenter.Show($"No se pudo abrir el chat con {device.DisplayLabel}.");
        }
    }

    /// <summary>Cancela el envío en curso.</summary>
    public void StopSending()
    {
        // Cancelling and then forgetting the session makes a second call a no-op.
        if (_session is not null) _transfer.Cancel(_session);
        _session = null;
    }
}
