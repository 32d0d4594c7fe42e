/*
 * Provides the WinUI side of the LAN coordinator. Each incoming event is queued onto the main
 * window's dispatcher; offers and texts become content dialogs shown one at a time through a
 * shared semaphore, while connection requests and opened connections get their own windows.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Views;

namespace Drametia.Services.Implementation;

/// <summary>Ventanas y diálogos del coordinador LAN (capa WinUI).</summary>
public sealed partial class LanTransferCoordinator
{
    partial void ShowOffer(LanIncomingOffer offer)
    {
        // If the work cannot be queued (no main window or dispatcher), the offer is rejected so
        // its pipe is closed instead of left open.
        if (!Enqueue(async () =>
            {
                var root = App.MainWindow?.Content?.XamlRoot;
                // Without a visual root no dialog can be shown, so the offer is refused.
                if (root is null) { offer.Reject(); return; }
                // Lists only the first ten files; the title still shows the full count.
                var files = string.Join("\n", offer.Metadata.Files.Take(10).Select(f => $"• {f.FileName} ({TransferDisplay.FormatBytes(f.Size)})"));
                var pin = string.IsNullOrWhiteSpace(offer.Pin) ? string.Empty : $"\n\nPIN del emisor: {offer.Pin}";
                var dialog = new ContentDialog
                {
                    Title = $"{offer.SenderLabel} quiere enviarte {offer.Metadata.Files.Count} archivo(s)",
                    Content = new TextBlock { Text = files + $"\n\nTotal: {TransferDisplay.FormatBytes(offer.Metadata.TotalBytes)}" + pin, TextWrapping = TextWrapping.Wrap },
                    PrimaryButtonText = "Aceptar",
                    CloseButtonText = "Rechazar",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = root,
                };
                // Any outcome other than Aceptar, including closing the dialog, rejects the offer.
                if (await ShowOneAtATimeAsync(dialog) == ContentDialogResult.Primary) await AcceptAsync(offer);
                else offer.Reject();
            }))
        {
            offer.Reject();
        }
    }

    partial void ShowText(LanIncomingText text)
    {
        Enqueue(async () =>
        {
            var root = App.MainWindow?.Content?.XamlRoot;
            if (root is null) return;
            var dialog = new ContentDialog
            {
                Title = "Mensaje de " + text.SenderLabel,
                Content = new TextBlock { Text = text.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                PrimaryButtonText = "Copiar",
                CloseButtonText = "Cerrar",
                XamlRoot = root,
            };
            if (await ShowOneAtATimeAsync(dialog) == ContentDialogResult.Primary)
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(text.Text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                NoticeCenter.Show("Texto copiado al portapapeles.");
            }
        });
    }

    partial void ShowConnectRequest(LanIncomingConnection incoming)
    {
        // A request that cannot be queued is refused through the connection service with a reason.
        if (!Enqueue(() => new AcceptConnectionWindow(incoming).Activate()))
            _connections.Reject(incoming, "El destinatario no puede atender la solicitud ahora.");
    }

    partial void ShowConnection(LanConnection connection) =>
        Enqueue(() => _ = new LanConnectionWindow(connection));

    // WinUI solo admite un ContentDialog abierto a la vez: una segunda oferta o texto espera a que se cierre el anterior.
    private static readonly SemaphoreSlim DialogGate = new(1, 1);

    private static async Task<ContentDialogResult> ShowOneAtATimeAsync(ContentDialog dialog)
    {
        await DialogGate.WaitAsync();
        // The gate is released in finally, so a failing ShowAsync does not block later dialogs.
        try { return await dialog.ShowAsync(); }
        finally { DialogGate.Release(); }
    }

    private static bool Enqueue(DispatcherQueueHandler action)
    {
        // A missing window or dispatcher, or any exception while queueing, counts as not queued.
        try { return App.MainWindow?.DispatcherQueue?.TryEnqueue(action) ?? false; }
        catch { return false; }
    }
}
