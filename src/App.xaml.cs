using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Drametia.Infrastructure;
using Drametia.Services;
using Drametia.Services.Implementation;
using Drametia.ViewModels;

namespace Drametia;

/// <summary>Provides application-specific behavior to supplement the default Application class.</summary>
public partial class App : Application
{
    /// <summary>Argumento de la línea de comandos: aplica la actualización descargada sobre el ejecutable indicado.</summary>
    public const string ApplyUpdateArgument = "--apply-update";
    private Window _window;
    private Window _loginWindow;
    private bool _loggedIn;
    /// <summary>Cola del hilo de la UI (original) para despachar desde hilos en segundo plano.</summary>
    private DispatcherQueue _uiQueue;
    /// <summary>Servicios de la aplicación.</summary>
    public static IServiceProvider Services { get; private set; }
    /// <summary>Ventana principal.</summary>
    public static Window MainWindow { get; private set; }
    /// <summary>Initializes the singleton application object.</summary>
    public App()
    {
        this.InitializeComponent();
        // Reemplazar el diálogo de "crash" por defecto: la excepción se guarda
        // en disco (carpeta logs) y la app continúa.
        this.UnhandledException += OnUnhandledException;
        // The AppDomain event only reports the exception; the process still terminates after this
        // handler returns.
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }
    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e) => AppLogger.Error("Excepción no controlada (UI).", e.Exception);
    /// <summary>
    /// ExceptionObject is not always an Exception; in that case null is passed and only the message
    /// is logged.
    /// </summary>
    private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e) => AppLogger.Error("Excepción no controlada (AppDomain).", e.ExceptionObject as Exception);
    /// <summary>
    /// Raised when a faulted task whose exception was never observed is finalized, so the entry can
    /// appear well after the failure.
    /// </summary>
    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) => AppLogger.Error("Excepción de tarea no observada.", e.Exception);
    /// <summary>Invoked when the application is launched.</summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Limpia restos de actualizaciones anteriores.
        UpdateService.CleanupStaleUpdates();

        // Modo relevo: el exe descargado se lanza con --apply-update sobre el ejecutable
        // original. Instala este proceso sobre el destino sin dejar la app abierta.
        var commandLine = Environment.GetCommandLineArgs();
        // The flag is matched case-insensitively, and the target path must be the next argument.
        var applyUpdateIndex = Array.FindIndex(commandLine, a => a.Equals(ApplyUpdateArgument, StringComparison.OrdinalIgnoreCase));
        // A flag with no following path falls through to a normal launch.
        if (applyUpdateIndex >= 0 && applyUpdateIndex + 1 < commandLine.Length)
        {
            // ApplyUpdateOver ends the process on every path. The return keeps services and
            // windows from being created if it ever came back.
            ApplyUpdateOver(commandLine[applyUpdateIndex + 1]);
            return;
        }

        // This must run before any window is built, because the LoginWindow and MainWindow
        // constructors read App.Services.
        Services = ConfigureServices();
        // Cola del hilo de arranque de la UI (el original) para despachos desde hilos en segundo plano.
        _uiQueue = DispatcherQueue.GetForCurrentThread();
        var auth = Services.GetRequiredService<IAuthService>();
        // Subscribed before any window opens. The handler marshals to _uiQueue itself.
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
        AppLogger.Info($"OnLaunched terminado (token={(auth.HasValidToken ? "sí" : "no")}).");
    }

    /// <summary>
    /// Relevo de actualización: mueve este exe a la ruta de <paramref name="targetExe"/> (el original
    /// queda como .old) y relanza la aplicación ya actualizada. Código 1 ante error (la app
    /// actualizada NO se relanza).
    /// </summary>
    private static void ApplyUpdateOver(string targetExe)
    {
        // ProcessPath is the exe now running, which is the downloaded copy that will replace
        // targetExe.
        var source = Environment.ProcessPath;
        if (string.IsNullOrEmpty(source) || !File.Exists(source))
        {
            AppLogger.Error("Apply-update: no se pudo localizar el ejecutable descargado.", null);
            Environment.Exit(1);
        }
        if (!File.Exists(targetExe))
        {
            AppLogger.Error($"Apply-update: el destino no existe: '{targetExe}'.", null);
            Environment.Exit(1);
        }
        Exception lastError = null;
        // There are up to three attempts. IO and access errors on attempts 1 and 2 wait 500 ms and
        // retry. The third failure, or any other exception type, stops the loop with lastError
        // set.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var oldPath = targetExe + ".old";
                // Si un intento anterior falló también en el rollback, el original solo está en .old: no se toca.
                if (File.Exists(targetExe))
                {
                    // Removing an older .old is best effort; if it stays, the following Move
                    // throws and the attempt is retried.
                    try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }
                    File.Move(targetExe, oldPath);
                    AppLogger.Info($"Apply-update: '{targetExe}' renombrado a '{oldPath}'.");
                }
                try
                {
                    File.Move(source, targetExe);
                }
                catch
                {
                    // Rollback: restaura el original para no dejar el destino sin exe.
                    try { File.Move(oldPath, targetExe); } catch (Exception rollbackEx) { AppLogger.Error("Apply-update: el rollback también falló.", rollbackEx); }
                    // Rethrown so the outer filters decide between retry and giving up.
                    throw;
                }
                AppLogger.Info($"Apply-update: '{source}' instalado como '{targetExe}'.");
                lastError = null;
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 3)
            {
                AppLogger.Warn($"Apply-update: intento {attempt} falló ({ex.Message}); reintentando…");
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                lastError = ex;
                break;
            }
        }
        if (lastError != null)
        {
            AppLogger.Error("Apply-update: no se pudo completar el relevo.", lastError);
            Environment.Exit(1);
        }
        try
        {
            // Shell execute starts the installed exe as an independent process before this one
            // exits with 0.
            Process.Start(new ProcessStartInfo(targetExe) { UseShellExecute = true });
            AppLogger.Info("Apply-update: aplicación actualizada relanzada.");
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Apply-update: instalado pero no pudo relanzarse la aplicación.", ex);
            Environment.Exit(1);
        }
    }

    private void ShowLoginWindow()
    {
        AppLogger.Info("Mostrando ventana de login.");
        var loginWindow = new LoginWindow();
        // Reset for every new login window so that a login after session expiry is not ignored.
        _loggedIn = false;
        loginWindow.LoggedIn += (_, _) =>
        {
            AppLogger.Info("LoggedIn disparado; encolando OpenMainWindow.");
            // Puede dispararse más de una vez; nos quedamos con la primera.
            if (_loggedIn) return;
            _loggedIn = true;
            // OpenMainWindow runs later on the UI queue, after this handler returns, rather than
            // inside the login window's event.
            _uiQueue?.TryEnqueue(OpenMainWindow);
        };
        loginWindow.Closed += (_, _) =>
        {
            AppLogger.Info($"Login cerrado (loggedIn={_loggedIn}, mainWindow={(_window == null ? "null" : "abierta")}).");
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
        AppLogger.Info("OpenMainWindow: iniciando.");
        // Repeated LoggedIn events or queued calls must not create a second main window.
        if (_window != null)
        {
            AppLogger.Info("OpenMainWindow: ya hay ventana principal, saliendo.");
            return;
        }
        _window = new MainWindow
        {
            Title = "Transferencia de archivos sin limites"
        };
        MainWindow = _window;
        _window.Closed += OnMainWindowClosed;
        _window.Activate();
        AppLogger.Info("OpenMainWindow: ventana principal activada.");
        // The main window is set and activated before the login window closes. The login Closed
        // handler then sees _window non-null and does not exit the app.
        _loginWindow?.Close();
        _loginWindow = null;
        AppLogger.Info("OpenMainWindow: login cerrado.");
    }
    private void OnMainWindowClosed(object sender, WindowEventArgs args)
    {
        AppLogger.Info("Ventana principal cerrada.");
        // This only clears references, so a later login or session expiry can open a new main
        // window.
        _window = null;
        MainWindow = null;
    }

    /// <summary>Servidor revocó la sesión (401): volver al login sin dejar la ventana principal abierta.</summary>
    private void OnSessionExpired(object sender, EventArgs e)
    {
        // SessionExpired can be raised off the UI thread, so all window work is queued to the
        // thread captured at launch.
        _uiQueue?.TryEnqueue(() =>
        {
            AppLogger.Info("OnSessionExpired: mostrando login.");
            // The login window opens before the main window closes, so there is no moment without
            // an open window. _window is cleared before Close, so the next OpenMainWindow builds a
            // new window instead of returning early.
            ShowLoginWindow();
            var old = _window;
            _window = null;
            MainWindow = null;
            old?.Close();
        });
    }
    /// <summary>
    /// Every service is a singleton, and settings are loaded once here and shared as the same
    /// instance by every consumer.
    /// </summary>
    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        var settings = SettingsLoader.Load();
        services.AddSingleton(settings);
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IUserAdminService, UserAdminService>();
        services.AddSingleton<IServerStatusService, ServerStatusService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<ISignalingService, SignalRSignalingService>();
        services.AddSingleton<ITurnCredentialProvider, RestTurnCredentialProvider>();
        services.AddSingleton<IWebRtcTransportService, WebRtcTransportService>();
        services.AddSingleton<IFileService, FileService>();
        services.AddSingleton<IHashService, HashService>();
        services.AddSingleton<IResumeStateStore, ResumeStateStore>();
        services.AddSingleton<IHistoryStore, HistoryStore>();
        services.AddSingleton<IFileTransferService, FileTransferService>();
        services.AddSingleton<DeviceIdentity>();
        services.AddSingleton<ILanDiscoveryService, LanDiscoveryService>();
        services.AddSingleton<LanIncomingListener>();
        services.AddSingleton<LanConnectionService>();
        services.AddSingleton<LanTransferCoordinator>();
        services.AddSingleton<ServerDeviceCoordinator>();
        services.AddSingleton<LanDiscoveryViewModel>();
        services.AddSingleton<IServerPresenceService, ServerPresenceService>();
        services.AddSingleton<FirewallRuleService>();
        services.AddSingleton<DevicesViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<AdminViewModel>();
        return services.BuildServiceProvider();
    }
}
