#pragma warning disable 105
using Microsoft.Extensions.DependencyInjection;
using Drametia;
using Drametia.Services;
using Drametia.Services.Implementation;
using Drametia.ViewModels;
#pragma warning restore 105
namespace Drametia
{
    /// <summary>Provides application-specific behavior to supplement the default Application class.</summary>
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        /// <summary>Argumento de la línea de comandos: aplica la actualización descargada sobre el ejecutable indicado.</summary>
        public const string ApplyUpdateArgument = "--apply-update";
        private Microsoft.UI.Xaml.Window _window;
        private Microsoft.UI.Xaml.Window _loginWindow;
        private bool _loggedIn;
        /// <summary>Cola del hilo de la UI (original) para despachar desde hilos en segundo plano.</summary>
        private Microsoft.UI.Dispatching.DispatcherQueue _uiQueue;
        /// <summary>Servicios de la aplicación.</summary>
        public static System.IServiceProvider Services { get; private set; }
        /// <summary>Ventana principal.</summary>
        public static Microsoft.UI.Xaml.Window MainWindow { get; private set; }
        /// <summary>Initializes the singleton application object.</summary>
        public App()
        {
            this.InitializeComponent();
            // Reemplazar el diálogo de "crash" por defecto: la excepción se guarda
            // en disco (carpeta logs) y la app continúa.
            this.UnhandledException += OnUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }
        private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e) => Drametia.Infrastructure.AppLogger.Error("Excepción no controlada (UI).", e.Exception);
        private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e) => Drametia.Infrastructure.AppLogger.Error("Excepción no controlada (AppDomain).", e.ExceptionObject as System.Exception);
        private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e) => Drametia.Infrastructure.AppLogger.Error("Excepción de tarea no observada.", e.Exception);
        /// <summary>Invoked when the application is launched.</summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Limpia restos de actualizaciones anteriores.
            Drametia.Services.Implementation.UpdateService.CleanupStaleUpdates();

            // Modo relevo: el exe descargado se lanza con --apply-update sobre el ejecutable
            // original. Instala este proceso sobre el destino sin dejar la app abierta.
            var commandLine = System.Environment.GetCommandLineArgs();
            var applyUpdateIndex = System.Array.FindIndex(commandLine, a => a.Equals(ApplyUpdateArgument, System.StringComparison.OrdinalIgnoreCase));
            if (applyUpdateIndex >= 0 && applyUpdateIndex + 1 < commandLine.Length)
            {
                ApplyUpdateOver(commandLine[applyUpdateIndex + 1]);
                return;
            }

            Services = ConfigureServices();
            // Cola del hilo de arranque de la UI (el original) para despachos desde hilos en segundo plano.
            _uiQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            var auth = Services.GetRequiredService<IAuthService>();
            auth.SessionExpired += OnSessionExpired;
            // Arranca el servicio de estado del servidor.
            Services.GetRequiredService<IServerStatusService>().Start();
            if (auth.HasValidToken)
            {
                OpenMainWindow();
            }
            else
            {
                ShowLoginWindow();
            }
            Drametia.Infrastructure.AppLogger.Info($"OnLaunched terminado (token={(auth.HasValidToken ? "sí" : "no")}).");
        }

        /// <summary>
        /// Relevo de actualización: mueve este exe a la ruta de <paramref name="targetExe"/> (el original
        /// queda como .old) y relanza la aplicación ya actualizada. Código 1 ante error (la app
        /// actualizada NO se relanza).
        /// </summary>
        private static void ApplyUpdateOver(string targetExe)
        {
            var source = System.Environment.ProcessPath;
            if (string.IsNullOrEmpty(source) || !System.IO.File.Exists(source))
            {
                Drametia.Infrastructure.AppLogger.Error("Apply-update: no se pudo localizar el ejecutable descargado.", null);
                System.Environment.Exit(1);
            }
            if (!System.IO.File.Exists(targetExe))
            {
                Drametia.Infrastructure.AppLogger.Error($"Apply-update: el destino no existe: '{targetExe}'.", null);
                System.Environment.Exit(1);
            }
            System.Exception lastError = null;
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    var oldPath = targetExe + ".old";
                    // Si un intento anterior falló también en el rollback, el original solo está en .old: no se toca.
                    if (System.IO.File.Exists(targetExe))
                    {
                        try { if (System.IO.File.Exists(oldPath)) System.IO.File.Delete(oldPath); } catch { }
                        System.IO.File.Move(targetExe, oldPath);
                        Drametia.Infrastructure.AppLogger.Info($"Apply-update: '{targetExe}' renombrado a '{oldPath}'.");
                    }
                    try
                    {
                        System.IO.File.Move(source, targetExe);
                    }
                    catch
                    {
                        // Rollback: restaura el original para no dejar el destino sin exe.
                        try { System.IO.File.Move(oldPath, targetExe); } catch (System.Exception rollbackEx) { Drametia.Infrastructure.AppLogger.Error("Apply-update: el rollback también falló.", rollbackEx); }
                        throw;
                    }
                    Drametia.Infrastructure.AppLogger.Info($"Apply-update: '{source}' instalado como '{targetExe}'.");
                    lastError = null;
                    break;
                }
                catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException && attempt < 3)
                {
                    Drametia.Infrastructure.AppLogger.Warn($"Apply-update: intento {attempt} falló ({ex.Message}); reintentando…");
                    System.Threading.Thread.Sleep(500);
                }
                catch (System.Exception ex)
                {
                    lastError = ex;
                    break;
                }
            }
            if (lastError != null)
            {
                Drametia.Infrastructure.AppLogger.Error("Apply-update: no se pudo completar el relevo.", lastError);
                System.Environment.Exit(1);
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(targetExe) { UseShellExecute = true });
                Drametia.Infrastructure.AppLogger.Info("Apply-update: aplicación actualizada relanzada.");
                System.Environment.Exit(0);
            }
            catch (System.Exception ex)
            {
                Drametia.Infrastructure.AppLogger.Error("Apply-update: instalado pero no pudo relanzarse la aplicación.", ex);
                System.Environment.Exit(1);
            }
        }

        private void ShowLoginWindow()
        {
            Drametia.Infrastructure.AppLogger.Info("Mostrando ventana de login.");
            var loginWindow = new LoginWindow();
            _loggedIn = false;
            loginWindow.LoggedIn += (_, _) =>
            {
                Drametia.Infrastructure.AppLogger.Info("LoggedIn disparado; encolando OpenMainWindow.");
                // Puede dispararse más de una vez; nos quedamos con la primera.
                if (_loggedIn) return;
                _loggedIn = true;
                _uiQueue?.TryEnqueue(OpenMainWindow);
            };
            loginWindow.Closed += (_, _) =>
            {
                Drametia.Infrastructure.AppLogger.Info($"Login cerrado (loggedIn={_loggedIn}, mainWindow={(_window == null ? "null" : "abierta")}).");
                // Suelta la referencia solo si sigue siendo esta ventana (carrera con OnSessionExpired).
                if (ReferenceEquals(_loginWindow, loginWindow)) _loginWindow = null;
                // El usuario canceló sin entrar: terminamos en vez de dejar la app sin ventana visible.
                if (!_loggedIn && _window == null) Current.Exit();
            };
            _loginWindow = loginWindow;
            loginWindow.Activate();
        }
        private void OpenMainWindow()
        {
            Drametia.Infrastructure.AppLogger.Info("OpenMainWindow: iniciando.");
            if (_window != null)
            {
                Drametia.Infrastructure.AppLogger.Info("OpenMainWindow: ya hay ventana principal, saliendo.");
                return;
            }
            _window = new MainWindow
            {
                Title = "Transferencia de archivos sin limites"
            };
            MainWindow = _window;
            _window.Closed += OnMainWindowClosed;
            _window.Activate();
            Drametia.Infrastructure.AppLogger.Info("OpenMainWindow: ventana principal activada.");
            _loginWindow?.Close();
            _loginWindow = null;
            Drametia.Infrastructure.AppLogger.Info("OpenMainWindow: login cerrado.");
        }
        private void OnMainWindowClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
        {
            Drametia.Infrastructure.AppLogger.Info("Ventana principal cerrada.");
            _window = null;
            MainWindow = null;
        }

        /// <summary>Servidor revocó la sesión (401): volver al login sin dejar la ventana principal abierta.</summary>
        private void OnSessionExpired(object sender, System.EventArgs e)
        {
            _uiQueue?.TryEnqueue(() =>
            {
                Drametia.Infrastructure.AppLogger.Info("OnSessionExpired: mostrando login.");
                ShowLoginWindow();
                var old = _window;
                _window = null;
                MainWindow = null;
                old?.Close();
            });
        }
        private static System.IServiceProvider ConfigureServices()
        {
            var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
            var settings = Drametia.Infrastructure.SettingsLoader.Load();
            services.AddSingleton(settings);
            services.AddSingleton<IAuthService, Drametia.Services.Implementation.AuthService>();
            services.AddSingleton<IUserAdminService, Drametia.Services.Implementation.UserAdminService>();
            services.AddSingleton<IServerStatusService, Drametia.Services.Implementation.ServerStatusService>();
            services.AddSingleton<IUpdateService, Drametia.Services.Implementation.UpdateService>();
            services.AddSingleton<ISignalingService, Drametia.Services.Implementation.SignalRSignalingService>();
            services.AddSingleton<ITurnCredentialProvider, Drametia.Services.Implementation.RestTurnCredentialProvider>();
            services.AddSingleton<IWebRtcTransportService, Drametia.Services.Implementation.WebRtcTransportService>();
            services.AddSingleton<IFileService, Drametia.Services.Implementation.FileService>();
            services.AddSingleton<IHashService, Drametia.Services.Implementation.HashService>();
            services.AddSingleton<IResumeStateStore, Drametia.Services.Implementation.ResumeStateStore>();
            services.AddSingleton<IHistoryStore, Drametia.Services.Implementation.HistoryStore>();
            services.AddSingleton<IFileTransferService, Drametia.Services.Implementation.FileTransferService>();
            services.AddSingleton<Drametia.Infrastructure.DeviceIdentity>();
            services.AddSingleton<Drametia.Services.ILanDiscoveryService, Drametia.Services.Implementation.LanDiscoveryService>();
            services.AddSingleton<Drametia.Services.Implementation.LanIncomingListener>();
            services.AddSingleton<Drametia.Services.Implementation.LanConnectionService>();
            services.AddSingleton<Drametia.Services.Implementation.LanTransferCoordinator>();
            services.AddSingleton<Drametia.Services.Implementation.ServerDeviceCoordinator>();
            services.AddSingleton<Drametia.ViewModels.LanDiscoveryViewModel>();
            services.AddSingleton<Drametia.Services.IServerPresenceService, Drametia.Services.Implementation.ServerPresenceService>();
            services.AddSingleton<Drametia.Services.Implementation.FirewallRuleService>();
            services.AddSingleton<Drametia.ViewModels.DevicesViewModel>();
            services.AddSingleton<Drametia.ViewModels.MainViewModel>();
            services.AddSingleton<Drametia.ViewModels.AdminViewModel>();
            return services.BuildServiceProvider();
        }
    }
    /// <summary>Ventana de acceso.</summary>
    public sealed partial class LoginWindow : global::Microsoft.UI.Xaml.Window
    {
        private readonly Drametia.ViewModels.LoginViewModel _vm;
        /// <summary>Indica que la ventana ya se centró en la pantalla.</summary>
        private bool _centered;
        /// <summary>Se emite cuando el login fue exitoso.</summary>
        public event System.EventHandler LoggedIn;
        /// <summary>Inicializa una nueva instancia de <see cref="LoginWindow"/>.</summary>
        public LoginWindow()
        {
            _vm = new Drametia.ViewModels.LoginViewModel(App.Services.GetRequiredService<IAuthService>(), App.Services.GetRequiredService<IServerStatusService>());
            this.InitializeComponent();
            Title = "Iniciar sesión para poder utilizar el programa";
            RootPanel.DataContext = _vm;
            AppWindow.Resize(new Windows.Graphics.SizeInt32(460, 560));
            var settings = App.Services.GetRequiredService<Drametia.Infrastructure.AppSettings>();
            Drametia.Infrastructure.AppIcon.SetWindowIcon(this, settings);
            var logoPath = Drametia.Infrastructure.AppIcon.GetLogoPath(settings);
            if (logoPath != null)
            {
                LogoImage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                _ = LoadLogoAsync(logoPath);
            }
            Activated += OnActivated;
        }
        /// <summary>Carga el logo quitando su margen transparente.</summary>
        private async System.Threading.Tasks.Task LoadLogoAsync(string path)
        {
            try
            {
                var pixels = await Drametia.Infrastructure.ImageUtils.TrimPngAsync(path);
                LogoImage.Source = pixels != null
                    ? await Drametia.Infrastructure.ImageUtils.ToBitmapImageAsync(pixels)
                    : new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new System.Uri(path));
            }
            catch (System.Exception ex)
            {
                Drametia.Infrastructure.AppLogger.Error("No se pudo cargar el logo del login.", ex);
            }
        }
        /// <summary>Centra la ventana en la pantalla (primera activación).</summary>
        private void OnActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
        {
            if (_centered)
            {
                return;
            }
            _centered = true;
            Drametia.Infrastructure.WindowPlacement.CenterOnScreen(this);
        }
        /// <summary>Sincroniza el password al ViewModel.</summary>
        private void OnPasswordChanged(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            _vm.Password = PasswordInput.Password;
        }
        /// <summary>Dispara el login.</summary>
        private void OnLoginClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            _ = TryLoginAsync();
        }
        /// <summary>Intenta iniciar sesión.</summary>
        private async System.Threading.Tasks.Task TryLoginAsync()
        {
            if (!_vm.CanSubmit || _vm.IsBusy)
            {
                return;
            }
            bool loggedIn = await _vm.SubmitAsync();
            if (loggedIn)
            {
                LoggedIn?.Invoke(this, System.EventArgs.Empty);
            }
        }
        /// <summary>Handles keyboard shortcuts (Enter submits).</summary>
        private void OnRootKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                _ = TryLoginAsync();
            }
        }
    }
    /// <summary>Ventana principal.</summary>
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        /// <summary>Indica que la ventana ya se centró en la pantalla.</summary>
        private bool _centered;
        /// <summary>Inicializa la ventana.</summary>
        public MainWindow()
        {
            Drametia.Infrastructure.AppLogger.Info("MainWindow: constructor iniciando.");
            this.InitializeComponent();
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 820));
            Drametia.Infrastructure.AppIcon.SetWindowIcon(this, App.Services.GetRequiredService<Drametia.Infrastructure.AppSettings>());
            Activated += OnActivated;
            Drametia.Infrastructure.AppLogger.Info("MainWindow: constructor terminado.");
        }
        /// <summary>Centra la ventana en la pantalla (primera activación).</summary>
        private void OnActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
        {
            if (_centered)
            {
                return;
            }
            _centered = true;
            Drametia.Infrastructure.WindowPlacement.CenterOnScreen(this);
        }
    }
}
