/*
 * Turns events from the presence service (file-transfer invites, plain text messages, chat invites
 * and chat messages) into windows and dialogs on the main window's UI thread. The constructor
 * subscribes the four handlers. Each handler checks its payload, gets the dispatcher from
 * App.MainWindow and queues its work there; if there is no dispatcher yet, the event is dropped.
 * Chat windows are tracked per room in a dictionary that only UI-thread callbacks touch. A
 * lock-guarded set drops repeated transfer invites, and a text message opens a dialog that can
 * copy the text or save it as a file.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Drametia;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;
using Drametia.Views;

namespace Drametia.Services.Implementation;

public sealed class ServerDeviceCoordinator
{
    private readonly IServerPresenceService _presence;
    private readonly AppSettings _settings;
    /// <summary>
    /// Open chat windows by room id. Every read and write happens inside dispatcher callbacks on
    /// the UI thread, which is why there is no lock.
    /// </summary>
    private readonly Dictionary<string, DeviceChatWindow> _chats = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of transfer invites already shown. The only removal is in the no-dispatcher branch, so
    /// an invite that was displayed is ignored if it arrives again.
    /// </summary>
    private readonly HashSet<string> _handledInvites = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards only _handledInvites, because the transfer handler checks the set on the thread that
    /// raised the event, before dispatching.
    /// </summary>
    private readonly object _sync = new();

    public ServerDeviceCoordinator(IServerPresenceService presence, AppSettings settings)
    {
        _presence = presence;
        _settings = settings;
        _presence.TransferInviteReceived += OnTransferInvite;
        _presence.TextReceived += OnTextReceived;
        _presence.ChatInviteReceived += OnChatInvite;
        _presence.ChatMessageReceived += OnChatMessage;
    }

    /// <summary>
    /// Can be called from any thread. Nothing happens if the main window does not exist yet, and
    /// the TryEnqueue result is ignored.
    /// </summary>
    public void OpenChat(string roomId, ServerDevice peer)
    {
        var dispatcher = GetUiDispatcher();
        if (dispatcher is null) return;
        dispatcher.TryEnqueue(() => OpenChatCore(roomId, peer));
    }

    private void OpenChatCore(string roomId, ServerDevice peer)
    {
        // A room that already has a window gets that window brought forward, so there is never a
        // second window for the same room.
        if (_chats.TryGetValue(roomId, out var existing))
        {
            existing.Activate();
            return;
        }
        TrackChatWindow(roomId, new DeviceChatWindow(roomId, peer));
    }

    private void TrackChatWindow(string roomId, DeviceChatWindow window)
    {
        _chats[roomId] = window;
        // Removes the entry only if it still points to this exact window, so closing a replaced
        // window cannot drop the newer one for the same room.
        window.Closed += (_, _) =>
        {
            if (_chats.TryGetValue(roomId, out var tracked) && ReferenceEquals(tracked, window))
            {
                _chats.Remove(roomId);
            }
        };
    }

    private void OnTransferInvite(object? sender, TransferInvite? invite)
    {
        if (invite is null || !invite.IsValid) return;
        // Sender composite id plus the transfer Guid in "N" format (32 hex digits, no hyphens),
        // for example "x|" followed by those digits.
        string key = $"{invite.Sender.CompositeId}|{invite.TransferId:N}";
        lock (_sync)
        {
            // Add returns false for a key already present, so a duplicate invite returns before
            // any UI work.
            if (!_handledInvites.Add(key))
            {
                return;
            }
        }
        var dispatcher = GetUiDispatcher();
        if (dispatcher is null)
        {
            // Sin ventana todavía: un reenvío de la misma invitación debe poder mostrarse.
            lock (_sync) { _handledInvites.Remove(key); }
            return;
        }
        dispatcher.TryEnqueue(() =>
        {
            try
            {
                // The auto-accept setting is read each time an invite is shown.
                new AcceptTransferWindow(invite, _settings.Receive.AutoAccept).Activate();
            }
            catch (Exception ex)
            {
                // Caught inside the callback so the error does not escape on the UI thread. The
                // key stays in the set, so the same invite is not shown again.
                AppLogger.Error("No se pudo mostrar la invitación entrante.", ex);
            NoticeCenter.Show("No se pudo mostrar la transferencia entrante.");
            }
        });
    }

    private void OnTextReceived(object? sender, DeviceTextMessage? message)
    {
        if (message is null || !message.IsValid) return;
        var dispatcher = GetUiDispatcher();
        if (dispatcher is null) return;
        // Waits for a usable XamlRoot, up to about 9.5 seconds. If none appears, the message is
        // dropped without a notice.
        dispatcher.TryEnqueue(async () =>
        {
            var xamlRoot = await GetActiveXamlRootOnUIThreadAsync();
            if (xamlRoot is null) return;
            await ShowTextAsync(message, xamlRoot);
        });
    }

    private async Task ShowTextAsync(DeviceTextMessage message, XamlRoot root)
    {
        // A grey header with the sender label and the local time (HH:mm), then the text in a
        // selectable block that scrolls above 320 pixels.
        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{message.Sender.DisplayLabel} · {DateTimeOffset.Now:HH:mm}",
            FontSize = 12,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120))
        });
        panel.Children.Add(new ScrollViewer
        {
            Content = new TextBlock
            {
                Text = message.Text,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            },
            MaxHeight = 320
        });
        var dialog = new ContentDialog
        {
            Title = "Mensaje de " + message.Sender.DisplayLabel,
            Content = panel,
            PrimaryButtonText = "Copiar",
            SecondaryButtonText = "Guardar .txt",
            CloseButtonText = "Cerrar",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root
        };
        // Primary copies and Secondary saves. Closing or dismissing the dialog does nothing.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(message.Text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            NoticeCenter.Show("Texto copiado al portapapeles.");
        }
        else if (result == ContentDialogResult.Secondary)
        {
            await SaveTextAsync(message.Text);
        }
    }

    private async Task SaveTextAsync(string text)
    {
        try
        {
            // A blank download directory falls back to the default. Otherwise a relative path is
            // resolved against the current directory.
            string root = string.IsNullOrWhiteSpace(_settings.DownloadDirectory)
                ? AppPaths.DefaultDownloadDir
                : Path.GetFullPath(_settings.DownloadDirectory);
            // Creates the folder and any missing parents before writing.
            Directory.CreateDirectory(root);
            string name = $"mensaje-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.txt";
            string path = Path.Combine(root, name);
            await File.WriteAllTextAsync(path, text);
            NoticeCenter.Show("Texto guardado en " + path + ".");
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo guardar el texto recibido.", ex);
            NoticeCenter.Show("No se pudo guardar el texto: " + ex.Message);
        }
    }

    private void OnChatInvite(object? sender, DeviceChatInvite? invite)
    {
        if (invite is null || !invite.IsValid) return;
        var dispatcher = GetUiDispatcher();
        if (dispatcher is null) return;
        dispatcher.TryEnqueue(async () =>
        {
            try
            {
                // Joining must succeed before a window opens. On failure the user is told the chat
                // is gone and no window appears.
                await _presence.JoinChatAsync(invite.RoomId);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("No se pudo unir al chat: " + ex.Message);
                NoticeCenter.Show("El chat solicitado ya no está disponible.");
                return;
            }
            // Reuses an already open window for this room.
            OpenChatCore(invite.RoomId, invite.Peer);
        });
    }

    private void OnChatMessage(object? sender, DeviceChatMessage? message)
    {
        if (message is null || !message.IsValid) return;
        var dispatcher = GetUiDispatcher();
        if (dispatcher is null) return;
        dispatcher.TryEnqueue(() =>
        {
            if (_chats.TryGetValue(message.RoomId, out var window))
            {
                window.AppendIncoming(message);
            }
            else
            {
                // A message for a room with no window opens one on the spot, with the sender as
                // the peer, and then appends the message through the fresh dictionary entry.
                TrackChatWindow(message.RoomId, new DeviceChatWindow(message.RoomId, message.Sender));
                _chats[message.RoomId].AppendIncoming(message);
            }
        });
    }

    private static DispatcherQueue? GetUiDispatcher()
    {
        // Any exception while reading the main window is treated as having no UI available.
        try { return App.MainWindow?.DispatcherQueue; }
        catch { return null; }
    }

    private static async Task<XamlRoot?> GetActiveXamlRootOnUIThreadAsync()
    {
        // Twenty attempts with a 500 ms pause between them, which is 19 pauses or about 9.5
        // seconds of waiting at most.
        const int maxAttempts = 20;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                var mainWindow = App.MainWindow;
                if (mainWindow is null)
                {
                    AppLogger.Warn($"[Dispositivos] App.MainWindow es null (intento {attempt}/{maxAttempts}).");
                }
                else
                {
                    var root = mainWindow.Content?.XamlRoot;
                    if (root is null)
                    {
                        // Activating the main window may give its content a XamlRoot, so the root
                        // is read again straight away.
                        mainWindow.Activate();
                        root = mainWindow.Content?.XamlRoot;
                    }
                    if (root is not null)
                    {
                        return root;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[Dispositivos] Error obteniendo XamlRoot (intento {attempt}/{maxAttempts}).", ex);
            }
            // There is no pause after the last attempt, so the failure is reported at once.
            if (attempt < maxAttempts)
                await Task.Delay(500);
        }
        AppLogger.Warn("[Dispositivos] No se pudo obtener XamlRoot tras esperar; la UI no está lista.");
        return null;
    }
}
