using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Drametia.Infrastructure;
using Drametia.Services;
using Drametia.ViewModels;

namespace Drametia;

/// <summary>Ventana de acceso.</summary>
public sealed partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;
    /// <summary>Indica que la ventana ya se centró en la pantalla.</summary>
    private bool _centered;
    /// <summary>Se emite cuando el login fue exitoso.</summary>
    public event EventHandler LoggedIn;
    /// <summary>Inicializa una nueva instancia de <see cref="LoginWindow"/>.</summary>
    public LoginWindow()
    {
        // App.Services must already be built when this window is created.
        _vm = new LoginViewModel(App.Services.GetRequiredService<IAuthService>(), App.Services.GetRequiredService<IServerStatusService>());
        this.InitializeComponent();
        Title = "Iniciar sesión para poder utilizar el programa";
        RootPanel.DataContext = _vm;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(460, 560));
        var settings = App.Services.GetRequiredService<AppSettings>();
        AppIcon.SetWindowIcon(this, settings);
        var logoPath = AppIcon.GetLogoPath(settings);
        if (logoPath != null)
        {
            LogoImage.Visibility = Visibility.Visible;
            // The image is made visible before it loads. LoadLogoAsync catches its own errors, so
            // the task is not awaited.
            _ = LoadLogoAsync(logoPath);
        }
        Activated += OnActivated;
    }
    /// <summary>Carga el logo quitando su margen transparente.</summary>
    private async Task LoadLogoAsync(string path)
    {
        try
        {
            var pixels = await ImageUtils.TrimPngAsync(path);
            // When trimming returns null, the original file is loaded as is.
            LogoImage.Source = pixels != null
                ? await ImageUtils.ToBitmapImageAsync(pixels)
                : new BitmapImage(new Uri(path));
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo cargar el logo del login.", ex);
        }
    }
    /// <summary>Centra la ventana en la pantalla (primera activación).</summary>
    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Activated fires on every focus change, and only the first one centres the window.
        if (_centered)
        {
            return;
        }
        _centered = true;
        WindowPlacement.CenterOnScreen(this);
    }
    /// <summary>Sincroniza el password al ViewModel.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.Password = PasswordInput.Password;
    }
    /// <summary>Dispara el login.</summary>
    private void OnLoginClick(object sender, RoutedEventArgs e)
    {
        _ = TryLoginAsync();
    }
    /// <summary>Intenta iniciar sesión.</summary>
    private async Task TryLoginAsync()
    {
        // Both the button and Enter land here; this guard stops a second submit while one is still
        // running.
        if (!_vm.CanSubmit || _vm.IsBusy)
        {
            return;
        }
        bool loggedIn = await _vm.SubmitAsync();
        if (loggedIn)
        {
            // This can fire again on a later successful submit; App keeps only the first.
            LoggedIn?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>Handles keyboard shortcuts (Enter submits).</summary>
    private void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter anywhere in the root panel submits, including from the password box.
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            _ = TryLoginAsync();
        }
    }
}
