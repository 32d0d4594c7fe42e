/*
 * Builds the main shell: it resolves the view model and services from App.Services, hides sidebar
 * buttons the signed-in user may not use, and swaps a new view into ContentHost on each
 * navigation. When the control loads, it starts LAN discovery, the incoming listener (only when
 * the device is visible) and server presence, then tries the firewall setup. It also starts an
 * update check and, if required, forces a password change before the session continues. Notices
 * from NoticeCenter and update state changes reach the UI thread through DispatcherQueue. The
 * settings dialog is built entirely in code and writes its three editable values only when saved.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Drametia.Infrastructure;
using Drametia.Services;
using Drametia.Services.Implementation;
using Drametia.ViewModels;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Drametia.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Resolved from the container and set as DataContext, so XAML bindings read from this
    /// instance.
    /// </summary>
    public MainViewModel ViewModel { get; }
    /// <summary>
    /// Holds the five sidebar buttons. NavigateTo resets every entry before highlighting one, so a
    /// button missing from this list would keep a stale highlight.
    /// </summary>
    private readonly List<Button> _navButtons = [];
    /// <summary>
    /// Read from application resources in the constructor, after InitializeComponent.
    /// </summary>
    private readonly Brush _selectedBrush;
    /// <summary>
    /// One transparent brush, static and shared by all instances, used as the unselected
    /// background.
    /// </summary>
    private static readonly Brush UnselectedBrush =
        new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    /// <summary>
    /// Update service whose Status drives the sidebar badge, the version text and the update
    /// section of the settings dialog.
    /// </summary>
    private readonly IUpdateService _updates;
    /// <summary>
    /// One timer shared by every notice. Restarting it on each notice keeps a single closing
    /// deadline.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _noticeTimer;

    public MainView()
    {
        AppLogger.Info("MainView: resolviendo MainViewModel.");
        // The null-forgiving operator only silences the compiler; a cast of a null result is still
        // null.
        ViewModel = (MainViewModel)App.Services.GetService(typeof(MainViewModel))!;
        _updates = (IUpdateService)App.Services.GetService(typeof(IUpdateService))!;
        AppLogger.Info("MainView: ViewModel resuelto, InitializeComponent.");
        // The named elements used below, such as TransferButton and NoticeBar, exist only after
        // InitializeComponent has run.
        InitializeComponent();
        DataContext = ViewModel;
        _selectedBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorTertiaryBrush"];

        var auth = (IAuthService)App.Services.GetService(typeof(IAuthService))!;
        _navButtons.AddRange([TransferButton, DevicesButton, LanButton, ToolsButton, AdminButton]);
        // Collapsed buttons stay in _navButtons, so NavigateTo still resets their background
        // harmlessly.
        if (!auth.CanSeeDevices) DevicesButton.Visibility = Visibility.Collapsed;
        if (!auth.CanSeeTools) ToolsButton.Visibility = Visibility.Collapsed;
        if (!auth.IsAdmin)
        {
            AdminButton.Visibility = Visibility.Collapsed;
            AdminDivider.Visibility = Visibility.Collapsed;
        }

        // The logo load is started and not awaited; LoadLogoAsync logs its own exceptions, so
        // discarding the task loses no error.
        var logoPath = AppIcon.GetLogoPath((AppSettings)App.Services.GetService(typeof(AppSettings))!);
        if (logoPath is not null) _ = LoadLogoAsync(logoPath);

        // Created from this control's DispatcherQueue, so Tick runs on the UI thread and can close
        // NoticeBar directly.
        _noticeTimer = DispatcherQueue.CreateTimer();
        _noticeTimer.Interval = TimeSpan.FromSeconds(7);
        _noticeTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer one-shot: the bar closes seven seconds after
            // the latest notice.
            _noticeTimer.Stop();
            NoticeBar.IsOpen = false;
        };
        // NoticeCenter and the update service outlive this view; the Unloaded handler removes both
        // handlers so they stop holding references to it.
        NoticeCenter.Notify += OnNotice;
        _updates.StateChanged += OnUpdateStateChanged;
        Unloaded += (_, _) =>
        {
            _updates.StateChanged -= OnUpdateStateChanged;
            NoticeCenter.Notify -= OnNotice;
        };
        Loaded += OnLoaded;
        AppLogger.Info("MainView: constructor terminado.");
    }

    /// <summary>
    /// Notices can arrive from any thread. TryEnqueue moves the bar update onto the UI thread.
    /// </summary>
    private void OnNotice(string message) => DispatcherQueue.TryEnqueue(() =>
    {
        NoticeBar.Message = message;
        NoticeBar.IsOpen = true;
        // Cada aviso nuevo reinicia el temporizador, así dos seguidos tienen el mismo tiempo de lectura.
        _noticeTimer?.Stop();
        _noticeTimer?.Start();
    });

    /// <summary>
    /// If TrimPngAsync returns null, the untrimmed file is loaded through a file Uri. Otherwise the
    /// trimmed image is converted. Any exception, including the one Uri throws for a relative path,
    /// is logged and the logo stays empty.
    /// </summary>
    private async Task LoadLogoAsync(string path)
    {
        try
        {
            var trimmed = await ImageUtils.TrimPngAsync(path);
            PaneLogo.Source = trimmed is null
                ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path))
                : await ImageUtils.ToBitmapImageAsync(trimmed);
        }
        catch (Exception ex) { AppLogger.Error("No se pudo cargar el logo del menú.", ex); }
    }
    
    /// <summary>
    /// Navigates first so the transfer view appears at once, then waits for the network services
    /// before the firewall, update and password steps.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        NavigateTo(TransferButton);
        
        var lan = (ILanDiscoveryService)App.Services.GetService(typeof(ILanDiscoveryService))!;
        var incoming = (LanIncomingListener)App.Services.GetService(typeof(LanIncomingListener))!;
        var presence = (IServerPresenceService)App.Services.GetService(typeof(IServerPresenceService))!;
        // Resolviendo el coordinador lo construimos: se suscribe a los mensajes del servidor.
        App.Services.GetService(typeof(LanTransferCoordinator));
        // As on the line above, only resolved for the subscriptions made while it is constructed;
        // the instance is discarded.
        App.Services.GetService(typeof(ServerDeviceCoordinator));

        var appSettings = (AppSettings)App.Services.GetService(typeof(AppSettings))!;
        // Announcing follows the visibility setting, while discovery itself starts either way.
        lan.AnnounceEnabled = appSettings.LanVisible;

        // La escucha de envíos entrantes por la red local solo arranca si el equipo es visible.
        Task lanListenerStart = appSettings.LanVisible ? incoming.StartAsync() : Task.CompletedTask;
        // The three start-ups run concurrently. The firewall step begins only after all of them
        // finish.
        await Task.WhenAll(lan.StartAsync(), lanListenerStart, presence.StartAsync());

        // La regla de firewall solo se intenta crear si no existe ya, y su resultado se recuerda:
        // rechazar el aviso del SO no debe repetirse cada vez que se abre la app.
        try
        {
            var firewall = (FirewallRuleService)App.Services.GetService(typeof(FirewallRuleService))!;
            var discovery = appSettings.LanDiscovery;
            FirewallStatus status = firewall.GetStatus();
            AppLogger.Info($"Firewall al arrancar: {status.State}, conflicto={status.HasConflict}.");
            // The flag changes only in memory here. Only the failure branch below calls
            // SettingsLoader.Save.
            if (status.State == FirewallAccessState.Allowed && !status.HasConflict)
            {
                appSettings.FirewallSetupSkipped = false;
            }
            else if (appSettings.FirewallSetupSkipped)
            {
                // A remembered cancel means no rule is attempted and no notice is shown on this
                // start.
                AppLogger.Info("Firewall: configuración automática omitida (el usuario la canceló).");
            }
            else
            {
                AppLogger.Info("Firewall: sin permiso activo, intentando crear regla de entrada LAN.");
                // Asks for inbound access on the UDP discovery port and the TCP transfer port from
                // the LAN settings.
                FirewallCheckResult setup = await firewall.EnsureLanPortsAllowedAsync(discovery.UdpPort, discovery.TcpPort);
                if (setup.Ok)
                {
                    appSettings.FirewallSetupSkipped = false;
                    AppLogger.Info($"Firewall: {setup.Message}");
                }
                else
                {
                    // Saved immediately so the next start takes the skipped branch instead of
                    // asking again.
                    appSettings.FirewallSetupSkipped = true;
                    SettingsLoader.Save(appSettings);
                    NoticeCenter.Show($"Para recibir archivos por la red local, permite a Drametia en el firewall de Windows: {setup.Message}");
                }
            }
        }
        catch (Exception ex) { AppLogger.Warn("No se pudo configurar el firewall al arrancar: " + ex.Message); }

        // Not awaited, so the password prompt below does not wait for the network. The method
        // catches its own failures.
        _ = CheckUpdatesAsync();

        var auth = (IAuthService)App.Services.GetService(typeof(IAuthService))!;
        // Only accounts flagged for a forced change see the prompt.
        if (!auth.MustChangePassword) return;
        bool changed = await PromptPasswordChangeAsync(auth);
        // Closing the prompt without a successful change ends the session.
        if (!changed) auth.SignOut();
    }

    private async Task CheckUpdatesAsync()
    {
        try { await _updates.CheckNowAsync(); }
        catch (Exception ex) { AppLogger.Warn("Comprobación de actualizaciones fallida: " + ex.Message); }
        // Runs after success or failure, so the badge always matches whatever Status the service
        // now holds.
        RefreshUpdateBadge();
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the refresh is queued onto the dispatcher.
    /// </summary>
    private void OnUpdateStateChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(RefreshUpdateBadge);

    /// <summary>
    /// The badge shows only for UpdateAvailable. UpToDate, Error and any other status hide it.
    /// </summary>
    private void RefreshUpdateBadge() =>
        UpdateBadge.Visibility = _updates.Status == UpdateCheckStatus.UpdateAvailable
            ? Visibility.Visible : Visibility.Collapsed;

    private void OnTogglePane(object sender, RoutedEventArgs e) =>
        Sidebar.IsPaneOpen = !Sidebar.IsPaneOpen;

    private void OnNavItemClick(object sender, RoutedEventArgs e)
    {
        // Several buttons share this handler. Non-button senders are ignored.
        if (sender is Button button) NavigateTo(button);
    }

    /// <summary>
    /// Each call builds a new view, so the previous page's state is not kept. A Tag with no
    /// matching case, or no Tag at all, changes only the highlight.
    /// </summary>
    private void NavigateTo(Button button)
    {
        foreach (Button b in _navButtons)
            b.Background = UnselectedBrush;

        button.Background = _selectedBrush;

        switch (button.Tag?.ToString())
        {
            case "transfer":
                ContentHost.Content = new TransferView();
                break;
            case "admin":
                ContentHost.Content = new AdminView();
                break;
            case "devices":
                ContentHost.Content = new DevicesView();
                break;
            case "lan":
                ContentHost.Content = new LanDiscoveryView();
                break;
        }
    }

    /// <summary>Menú de herramientas de fotos: abre la herramienta elegida.</summary>
    private void OnToolClick(object sender, RoutedEventArgs e)
    {
        // Runs only when the sender is a MenuFlyoutItem with a string Tag that Enum.TryParse
        // accepts. The parse is case-sensitive and also accepts numeric strings.
        if (sender is not MenuFlyoutItem { Tag: string tag } || !Enum.TryParse<PhotoToolMode>(tag, out var mode)) return;
        // Highlights Tools first. The next line then replaces whatever content NavigateTo may have
        // set.
        NavigateTo(ToolsButton);
        ContentHost.Content = new PhotoToolView(mode);
    }

    /// <summary>
    /// Most rows are read-only text. Only the device name, the download folder and auto-accept are
    /// editable, and they apply only when the user picks Guardar.
    /// </summary>
    private async void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var settings = (AppSettings)App.Services.GetService(typeof(AppSettings))!;
        var panel = new StackPanel { Spacing = 10 };
        AddSettingRow(panel, "Usuario", ViewModel.UserName);
        AddSettingRow(panel, "Rol", ViewModel.RoleLabel);
        AddSettingRow(panel, "Servidor de signaling", string.IsNullOrWhiteSpace(settings.Signaling.Url) ? "(sin configurar)" : settings.Signaling.Url);
        
        var identity = (DeviceIdentity)App.Services.GetService(typeof(DeviceIdentity))!;
        AddSettingRow(panel, "Nombre del dispositivo");
        var deviceNameBox = new TextBox { Text = identity.DeviceName, MaxLength = 40, PlaceholderText = "Nombre del equipo" };
        panel.Children.Add(deviceNameBox);
        
        AddSettingRow(panel, "Carpeta de descargas", string.IsNullOrWhiteSpace(settings.DownloadDirectory) ? @"Descargas\Drametia" : settings.DownloadDirectory);
        // For example, 65536 bytes shows as 64 KB and 1536 as 1.5 KB. The decimal separator
        // follows the current culture.
        AddSettingRow(panel, "Tamaño de fragmento", $"{settings.Transfer.FragmentSizeBytes / 1024.0:0.#} KB");
        AddSettingRow(panel, "Versión", VersionDisplayText());

        // Selector de la carpeta de descargas; vacío usa la carpeta predeterminada.
        AddSettingRow(panel, "Carpeta de descargas");
        // Shown as the placeholder, so an empty box still tells the user where files will go.
        var defaultDir = AppPaths.DefaultDownloadDir;
        // The text box takes the remaining width, and the two buttons size to their content.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dirBox = new TextBox { Text = settings.DownloadDirectory, PlaceholderText = defaultDir, VerticalAlignment = VerticalAlignment.Center };
        var browse = new Button { Content = "Examinar…", VerticalAlignment = VerticalAlignment.Center };
        var resetDir = new Button { Content = "Predeterminada", VerticalAlignment = VerticalAlignment.Center };
        // Browsing only fills the box. Nothing is stored until the dialog is saved.
        browse.Click += async (_, _) => await BrowseDownloadFolderAsync(dirBox);
        resetDir.Click += (_, _) => dirBox.Text = string.Empty; // Vacío = carpeta Descargas de Windows.
        row.Children.Add(dirBox);
        row.Children.Add(browse);
        row.Children.Add(resetDir);
        panel.Children.Add(row);

        // Recepción: si está activada, los envíos entrantes se aceptan sin preguntar.
        AddSettingRow(panel, "Recepción");
        // Starts from the saved value. The change is applied only in the save branch.
        var autoAcceptToggle = new ToggleSwitch
        {
            Header = "Recibir envíos sin preguntar (estilo LocalSend)",
            OnContent = "Activado",
            OffContent = "Preguntar siempre",
            IsOn = settings.Receive.AutoAccept,
            Margin = new Thickness(0, 0, 0, 4),
        };
        panel.Children.Add(autoAcceptToggle);

        // Actualizaciones. Se comprueban al arrancar; la dialog ofrece la versión o el progreso de descarga.
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        var statusText = new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)),
            Visibility = Visibility.Collapsed,
        };
        // Hidden until a check reports an available update.
        var updateNow = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
        var updateContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        updateContent.Children.Add(new FontIcon { Glyph = "\uE896", FontSize = 14 });
        // This TextBlock must stay second: the code later casts updateContent.Children[1] to set
        // the target version text.
        updateContent.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center });
        updateNow.Content = updateContent;
        // The accent style is applied only when the resource exists and is a Style. Otherwise the
        // default button look stays.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentStyle)
            && accentStyle is Style style)
            updateNow.Style = style;
        panel.Children.Add(updateNow);
        panel.Children.Add(progressBar);
        panel.Children.Add(statusText);

        var search = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0) };
        var searchContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        searchContent.Children.Add(new FontIcon { Glyph = "\uE777", FontSize = 14 });
        searchContent.Children.Add(new TextBlock { Text = "Buscar actualizaciones", VerticalAlignment = VerticalAlignment.Center });
        search.Content = searchContent;

        // Disables the button and hides search while downloading. The bar stays indeterminate
        // until the first progress report. InvalidOperationException messages are shown as they
        // are, other failures get a generic text, and the button is enabled again for a retry.
        async Task DownloadUpdateAsync()
        {
            updateNow.IsEnabled = false;
            search.Visibility = Visibility.Collapsed;
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
            statusText.Visibility = Visibility.Visible;
            statusText.Text = "Descargando actualización…";
            try
            {
                // Progress<T> posts its callback to the context it was created on, here the UI
                // thread, so the bar can be changed directly.
                var progress = new Progress<double>(p =>
                {
                    progressBar.IsIndeterminate = false;
                    // A report of 0.42, for example, sets the bar to 42.
                    progressBar.Value = p * 100;
                });
                string installerPath = await _updates.DownloadAsync(progress);
                statusText.Text = "Instalando actualización…";
                _updates.InstallAndRelaunch(installerPath);
                statusText.Text = "Reiniciando…";
                // The app exits once InstallAndRelaunch returns. The status text is not expected
                // to stay visible.
                Microsoft.UI.Xaml.Application.Current.Exit();
            }
            catch (Exception ex)
            {
                AppLogger.Error("La actualización falló.", ex);
                progressBar.Visibility = Visibility.Collapsed;
                statusText.Text = ex is InvalidOperationException ? ex.Message
                    : "No se pudo completar la actualización. Comprueba tu conexión e inténtalo de nuevo.";
                updateNow.IsEnabled = true;
            }
        }

        // This local function has the same name as the member CheckUpdatesAsync and hides it
        // inside OnSettingsClick. The search click below calls this version.
        async Task CheckUpdatesAsync()
        {
            search.IsEnabled = false;
            statusText.Visibility = Visibility.Visible;
            statusText.Text = "Buscando actualizaciones…";
            await _updates.CheckNowAsync();

            if (_updates.Status == UpdateCheckStatus.UpdateAvailable)
            {
                search.Visibility = Visibility.Collapsed;
                ((TextBlock)updateContent.Children[1]).Text = $"Actualizar a {_updates.LatestVersion}";
                updateNow.Visibility = Visibility.Visible;
                statusText.Text = _updates.ReleaseNotes;
                // Release notes are shown only when non-empty, so an empty string collapses the
                // text.
                statusText.Visibility = string.IsNullOrEmpty(_updates.ReleaseNotes)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
            else if (_updates.Status == UpdateCheckStatus.UpToDate)
            {
                search.IsEnabled = true;
                statusText.Text = "Ya tienes la última versión.";
            }
            else if (_updates.Status == UpdateCheckStatus.Error)
            {
                search.IsEnabled = true;
                statusText.Text = _updates.ErrorMessage ?? "No se pudo comprobar si hay actualizaciones.";
            }
        }

        search.Click += async (_, _) => await CheckUpdatesAsync();

        panel.Children.Add(search);
        // Mostrar el estado con el que se comprobó al arrancar, sin pedir otra comprobación.
        if (_updates.Status == UpdateCheckStatus.UpdateAvailable)
        {
            // Reuses the status from the startup check. Opening the dialog triggers no network
            // call.
            search.Visibility = Visibility.Collapsed;
            ((TextBlock)updateContent.Children[1]).Text = $"Actualizar a {_updates.LatestVersion}";
            updateNow.Visibility = Visibility.Visible;
            if (!string.IsNullOrEmpty(_updates.ReleaseNotes))
            {
                statusText.Visibility = Visibility.Visible;
                statusText.Text = _updates.ReleaseNotes;
            }
        }
        else if (_updates.Status == UpdateCheckStatus.Error && !string.IsNullOrEmpty(_updates.ErrorMessage))
        {
            statusText.Visibility = Visibility.Visible;
            statusText.Text = _updates.ErrorMessage;
        }
        // The click handler is attached after the initial state is set. Downloading can start from
        // inside the dialog whether or not it is later saved.
        updateNow.Click += async (_, _) => await DownloadUpdateAsync();

        // MaxHeight lets the long panel scroll. A ContentDialog in WinUI needs a XamlRoot to be
        // shown.
        var dialog = new ContentDialog
        {
            Title = "Ajustes de la aplicación",
            Content = new ScrollViewer { Content = panel, MaxHeight = 420 },
            PrimaryButtonText = "Guardar",
            CloseButtonText = "Cerrar",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        // Close discards every edit. Only Guardar writes and saves the settings.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // A blank name is ignored and the current device name is kept.
            if (!string.IsNullOrWhiteSpace(deviceNameBox.Text))
                identity.SetName(deviceNameBox.Text);
            // Stored trimmed. An empty value restores the default folder, as the reset button
            // does.
            settings.DownloadDirectory = dirBox.Text.Trim();
            settings.Receive.AutoAccept = autoAcceptToggle.IsOn;
            SettingsLoader.Save(settings);
            NoticeCenter.Show("Ajustes guardados.");
        }
    }

    /// <summary>
    /// For example, with an update available it shows the current version, an arrow, and the latest
    /// version followed by "disponible".
    /// </summary>
    private string VersionDisplayText() => _updates.Status switch
    {
        UpdateCheckStatus.UpdateAvailable => $"{AppVersion.Display}   →   {_updates.LatestVersion} disponible",
        UpdateCheckStatus.UpToDate => $"{AppVersion.Display} (última)",
        UpdateCheckStatus.Error => $"{AppVersion.Display} (no se pudo comprobar)",
        _ => AppVersion.Display,
    };

    /// <summary>
    /// Adds a grey label and, only for a non-empty value, a bold wrapped value below it. Calling it
    /// without a value creates a heading for a control added next.
    /// </summary>
    private static void AddSettingRow(StackPanel panel, string label, string? value = null)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)),
        });
        if (string.IsNullOrEmpty(value)) return;
        panel.Children.Add(new TextBlock { Text = value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Muestra un diálogo para cambiar la contraseña obligatoriamente. Devuelve true si se cambió.
    /// Si el usuario cierra sin cambiarla, la sesión se cerrará en el llamador.
    /// </summary>
    private async Task<bool> PromptPasswordChangeAsync(IAuthService auth)
    {
        // El error del intento anterior se muestra en el diálogo siguiente.
        var error = string.Empty;
        // A fresh dialog is built on each pass because the previous one closed on its button. The
        // error from the last attempt carries into the new one.
        while (true)
        {
            var currentBox = new PasswordBox { PlaceholderText = "Contraseña actual" };
            var newBox = new PasswordBox { PlaceholderText = "Nueva contraseña (mín. 8 caracteres)" };
            var confirmBox = new PasswordBox { PlaceholderText = "Repite la nueva contraseña" };
            var errorText = new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 231, 76, 60)) };

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = "Un administrador requiere que elijas una contraseña nueva antes de continuar.", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = "Contraseña actual" });
            panel.Children.Add(currentBox);
            panel.Children.Add(new TextBlock { Text = "Nueva contraseña" });
            panel.Children.Add(newBox);
            panel.Children.Add(new TextBlock { Text = "Repite la nueva contraseña" });
            panel.Children.Add(confirmBox);
            panel.Children.Add(errorText);

            var dialog = new ContentDialog
            {
                Title = "Cambiar contraseña",
                Content = panel,
                PrimaryButtonText = "Cambiar",
                CloseButtonText = "Cerrar sesión",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };

            // Any result other than the primary button returns false, which leads the caller to
            // sign out.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;

            // Length counts UTF-16 characters. Both local checks run before any server call, so
            // they cost no request.
            if (newBox.Password.Length < 8) { error = "La nueva contraseña debe tener al menos 8 caracteres."; continue; }
            if (newBox.Password != confirmBox.Password) { error = "Las contraseñas nuevas no coinciden."; continue; }

            // Only this server call can change the password. Its failure reason becomes the next
            // pass's error text.
            var result = await auth.ChangePasswordAsync(currentBox.Password, newBox.Password);
            if (result.IsSuccess) return true;
            // Unknown or future failure reasons fall back to the generic message.
            error = result.Failure switch
            {
                LoginFailureReason.InvalidCredentials => "La contraseña actual es incorrecta.",
                LoginFailureReason.RateLimited => "Demasiados intentos. Espera un minuto.",
                LoginFailureReason.ServerError => "El servidor rechazó el cambio de contraseña.",
                LoginFailureReason.ServerUnavailable => "No se pudo contactar con el servidor.",
                LoginFailureReason.InvalidConfig => "El servidor de signaling no está configurado correctamente.",
                _ => "No se pudo cambiar la contraseña.",
            };
        }
    }

    /// <summary>
    /// A desktop WinUI app must associate the picker with a window handle before showing it.
    /// </summary>
    private async Task BrowseDownloadFolderAsync(TextBox target)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add("*"); // El picker exige al menos un filtro.

        var hwnd = WindowNative.GetWindowHandle(App.MainWindow!);
        InitializeWithWindow.Initialize(picker, hwnd);

        var folder = await picker.PickSingleFolderAsync();
        // Cancelling returns null and leaves the current text unchanged.
        if (folder is not null) target.Text = folder.Path;
    }
}
