using System;
using System.Collections.ObjectModel;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;
using Drametia.ViewModels;
using WinRT.Interop;
using Windows.Graphics;

namespace Drametia.Views;

/// <summary>
/// Window that asks whether to accept an incoming transfer. It shows the
/// sender, the offered files (name + size) and a download folder, plus an
/// Accept button and a Reject button. If nobody answers, it rejects on its
/// own after <see cref="AutoRejectSeconds"/> seconds.
///
/// Accepting calls <see cref="IFileTransferService.StartReceiveAsync"/>.
/// The window then turns into a progress card that follows the transfer
/// until it completes, errors out or is cancelled. The window covers the
/// work area of the primary display and stays on top.
/// </summary>
public sealed partial class AcceptTransferWindow : Window
{
    /// <summary>How long we wait for the user to decide before rejecting on their behalf.</summary>
    private const int AutoRejectSeconds = 90;

    private readonly TransferInvite _invite;
    private readonly IFileTransferService _transfer;
    private readonly AppSettings _settings;
    /// <summary>
    /// Set when the caller has already decided that the transfer should be
    /// received without asking. In that case the window starts accepting
    /// immediately instead of showing the accept/reject card first.
    /// </summary>
    private readonly bool _autoAccept;
    /// <summary>
    /// Left null when _autoAccept is set, because the constructor returns before creating it; every
    /// use goes through ?.
    /// </summary>
    private readonly DispatcherQueueTimer _countdownTimer;
    private DispatcherQueueTimer _progressTimer;
    /// <summary>
    /// Null until StartReceiveAsync returns; the progress tick and OnClosed both handle null.
    /// </summary>
    private TransferSession _session;
    /// <summary>
    /// Keeps Accept and Reject from both running when clicks arrive close together.
    /// </summary>
    private bool _decided;

    /// <summary>The folder the transfer engine falls back to when none is picked (placeholder text).</summary>
    public string DefaultDirPlaceholder => AppPaths.DefaultDownloadDir;

    /// <summary>File rows, built in the constructor before <see cref="InitializeComponent"/>.</summary>
    public ObservableCollection<string> FileRows { get; } = new();

    private int _remaining = AutoRejectSeconds;

    public AcceptTransferWindow(TransferInvite invite, bool autoAccept = false)
    {
        _invite = invite;
        _autoAccept = autoAccept;
        _transfer = App.Services.GetRequiredService<IFileTransferService>();
        _settings = App.Services.GetRequiredService<AppSettings>();

        foreach (var f in invite.Metadata.Files)
        {
            // A blank FileName falls back to RelativePath, so every file still gets a visible row.
            var name = string.IsNullOrWhiteSpace(f.FileName) ? f.RelativePath : f.FileName;
            FileRows.Add($"• {name}  ({MainViewModel.FormatBytes(f.Size)})");
        }
        InitializeComponent();
        Title = "Transferencia entrante";
        AppIcon.SetWindowIcon(this, App.Services.GetRequiredService<AppSettings>());
        FillScreen();

        // The count is the number of rows built above, one per offered file.
        TitleText.Text = FileRows.Count == 1
            ? "1 archivo entrante"
            : $"{FileRows.Count} archivos entrantes";
        SenderText.Text = invite.Sender.DisplayLabel + " quiere enviarte estos archivos.";
        TotalText.Text = "Total: " + MainViewModel.FormatBytes(invite.Metadata.TotalBytes);
        // Starts with the saved folder; when that is empty, the placeholder shows the default
        // folder instead.
        DirBox.Text = _settings.DownloadDirectory;
        DirBox.PlaceholderText = AppPaths.DefaultDownloadDir;

        ProgressTitle.Text = "Recibiendo de " + invite.Sender.DisplayLabel + "…";
        ProgressStatus.Text = "Esperando al emisor…";

        if (_autoAccept)
        {
            // Nothing to confirm: jump straight to the progress card and
            // start receiving.
            ConfirmPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            // With auto-accept there is no countdown and no Activated handler, but Closed is still
            // hooked so timer cleanup and error cancellation run.
            Closed += OnClosed;
            // Not awaited and given no directory, so the saved DownloadDirectory is used.
            _ = AcceptAsync();
            return;
        }

        var queue = DispatcherQueue.GetForCurrentThread();
        _countdownTimer = queue?.CreateTimer();
        if (_countdownTimer != null)
        {
            _countdownTimer.Interval = TimeSpan.FromSeconds(1);
            _countdownTimer.Tick += OnCountdownTick;
            _countdownTimer.Start();
        }
        Closed += OnClosed;
        // Keep (or bring) it on top.
        Activated += (_, _) => Activate();
    }

    private void OnCountdownTick(object sender, object e)
    {
        // With 90 seconds, the 90th tick reaches 0 and closes the window.
        _remaining--;
        if (_remaining <= 0)
        {
            // Timed out: reject on the user's behalf by closing the window.
            _countdownTimer?.Stop();
            Close();
            return;
        }
        CountdownText.Text = $"Se rechazará automáticamente en {_remaining} s.";
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        if (_decided) return;
        _decided = true;
        AcceptButton.IsEnabled = false;
        RejectButton.IsEnabled = false;
        _countdownTimer?.Stop();

        var chosen = DirBox.Text.Trim();
        // An empty box passes null so the saved folder is used; other text is made absolute
        // against the process's current directory.
        var useChosenDirectory = chosen.Length == 0 ? null : System.IO.Path.GetFullPath(chosen);
        _ = AcceptAsync(useChosenDirectory);
    }

    private void OnReject(object sender, RoutedEventArgs e)
    {
        if (_decided) return;
        _decided = true;
        _countdownTimer?.Stop();
        // Closing the window rejects the invitation.
        Close();
    }

    /// <summary>
    /// Asks the transfer service to receive the offered files and follows
    /// the transfer until it finishes. The directory the user chose here is
    /// saved back into settings first so later transfers remember it.
    /// </summary>
    private async System.Threading.Tasks.Task AcceptAsync(string useChosenDirectory = null)
    {
        ConfirmPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;

        // Remember the folder the user picked here for the next transfers
        // too, with the same preference as in main settings (persisted).
        if (useChosenDirectory != null
            && !string.Equals(useChosenDirectory, _settings.DownloadDirectory, StringComparison.OrdinalIgnoreCase))
        {
            _settings.DownloadDirectory = useChosenDirectory;
            SettingsLoader.Save(_settings);
        }

        try
        {
            var directory = useChosenDirectory ?? _settings.DownloadDirectory;
            _session = await _transfer.StartReceiveAsync(
                _invite.HumanCode, CancellationToken.None, null, directory);
            var queue = DispatcherQueue.GetForCurrentThread();
            _progressTimer = queue?.CreateTimer();
            if (_progressTimer != null)
            {
                // 250 ms gives four progress refreshes per second.
                _progressTimer.Interval = TimeSpan.FromMilliseconds(250);
                _progressTimer.Tick += OnProgressTick;
                _progressTimer.Start();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo aceptar la transferencia entrante.", ex);
            _countdownTimer?.Stop();
            ProgressStatus.Text = string.IsNullOrEmpty(ex.Message)
                ? "No se pudo iniciar la recepción."
                : "No se pudo iniciar la recepción: " + ex.Message;
            // The confirm panel is already hidden, so this button is the way to dismiss the failed
            // card.
            CloseButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Refreshes the progress card from the live transfer session.</summary>
    private void OnProgressTick(object sender, object e)
    {
        var session = _session;
        if (session == null) return;

        TransferState state;
        double percent;
        // State and byte counts are read together under session.Sync so the status and percent
        // come from the same snapshot.
        lock (session.Sync)
        {
            state = session.State;
            // A total of zero or less shows 0 and avoids dividing by zero; the cap keeps the bar
            // at 100. Example: 512 of 2048 bytes gives 25.
            percent = session.Progress.TotalBytes <= 0
                ? 0
                : Math.Min(100.0, session.Progress.TransferredBytes * 100.0 / session.Progress.TotalBytes);
        }

        ProgressBar.Value = percent;
        // At most one decimal: 25 shows "25%", 33.333 shows "33.3%".
        ProgressPercent.Text = $"{percent:0.#}%";

        string status = state switch
        {
            TransferState.WaitingForPeer => "Esperando al emisor…",
            TransferState.Negotiating => "Conectando…",
            TransferState.ConnectedP2P => "Conectado (directo)…",
            TransferState.ConnectedRelay => "Conectado (vía relay)…",
            TransferState.Transferring => "Recibiendo…",
            TransferState.Verifying => "Verificando integridad…",
            TransferState.Reconnecting => "Reconectando…",
            TransferState.Completed => "Completado. Guardado en " + (session.DownloadDirectory ?? AppPaths.DefaultDownloadDir) + ".",
            TransferState.Error => session.ErrorMessage ?? "La transferencia terminó con un error.",
            TransferState.Cancelled => "La transferencia fue cancelada.",
            _ => state.ToString()
        };
        ProgressStatus.Text = status;
        // Terminal states each get their own glyph and colour; every other state keeps the
        // in-progress look.
        ProgressIcon.Glyph = state switch
        {
            TransferState.Completed => "\uE73E",
            TransferState.Error => "\uE783",
            TransferState.Cancelled => "\uE711",
            _ => "\uE896"
        };
        ProgressIcon.Foreground = state switch
        {
            TransferState.Completed => new SolidColorBrush(Colors.ForestGreen),
            TransferState.Error => new SolidColorBrush(Colors.Crimson),
            TransferState.Cancelled => new SolidColorBrush(Colors.DarkOrange),
            _ => (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"]
        };

        // Only Completed, Error and Cancelled stop the timer; all other states keep polling.
        if (state is not (TransferState.Completed or TransferState.Error or TransferState.Cancelled))
            return;

        _progressTimer?.Stop();
        if (state == TransferState.Completed)
        {
            NoticeCenter.Show($"Recibidos {_invite.Metadata.Files.Count} archivo(s) de {_invite.Sender.DisplayLabel}.");
            // Forced to 100 because the last snapshot may have been taken just before the final
            // bytes.
            ProgressBar.Value = 100;
            ProgressBar.Foreground = new SolidColorBrush(Colors.ForestGreen);
            // A completed transfer closes by itself, so the Close button is only shown for Error
            // and Cancelled.
            AutoClose();
            return;
        }
        else if (state == TransferState.Error)
        {
            ProgressBar.Foreground = new SolidColorBrush(Colors.Crimson);
        }
        else if (state == TransferState.Cancelled)
        {
            ProgressBar.Foreground = new SolidColorBrush(Colors.DarkOrange);
        }
        CloseButton.Visibility = Visibility.Visible;

        if (state == TransferState.Cancelled)
            NoticeCenter.Show("La transferencia entrante fue cancelada.");
    }

    private void AutoClose()
    {
        var queue = DispatcherQueue;
        var closer = queue?.CreateTimer();
        // Without a dispatcher queue the window closes at once instead of after the delay.
        if (closer == null)
        {
            Close();
            return;
        }
        // 1.6 s leaves the completion message readable before the window goes.
        closer.Interval = TimeSpan.FromMilliseconds(1600);
        // Stopped inside its own tick so Close runs exactly once.
        closer.Tick += (_, _) => { closer.Stop(); Close(); };
        closer.Start();
    }

    private async void OnBrowseFolder(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads
        };
        // The folder picker needs at least one filter.
        picker.FileTypeFilter.Add("*");
        var hwnd = WindowNative.GetWindowHandle(this);
        // Desktop WinUI pickers need an owner window handle before they can be shown.
        InitializeWithWindow.Initialize(picker, hwnd);
        var folder = await picker.PickSingleFolderAsync();
        if (folder != null)
        {
            DirBox.Text = folder.Path;
        }
    }

    /// <summary>The progress card's "Cerrar" button just closes the window.</summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Runs when the window goes away: stops the timers and cancels a
    /// receive session that ended in an error.
    /// </summary>
    private void OnClosed(object sender, WindowEventArgs args)
    {
        _countdownTimer?.Stop();
        _progressTimer?.Stop();
        var session = _session;
        // Only a session in Error is cancelled here; a session in any other state is left as it
        // is.
        if (session != null && session.State == TransferState.Error)
            _transfer.Cancel(session);
        // Unhooked so a repeated Closed event does not run this cleanup twice.
        Closed -= OnClosed;
    }

    /// <summary>
    /// Makes the window cover the work area of the primary display instead
    /// of sizing itself to its content, so the page can center its card.
    /// </summary>
    private void FillScreen()
    {
        try
        {
            // Same sizing as the connection window: the work area of the display at the origin,
            // always on top, not resizable.
            var area = DisplayArea.GetFromPoint(new PointInt32(0, 0), DisplayAreaFallback.Primary);
            AppWindow.MoveAndResize(area.WorkArea);
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop = true;
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("No se pudo ajustar la ventana de aceptación: " + ex.Message);
        }
    }
}
