using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Drametia.Infrastructure;

namespace Drametia;

/// <summary>Ventana principal.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Indica que la ventana ya se centró en la pantalla.</summary>
    private bool _centered;
    /// <summary>Inicializa la ventana.</summary>
    public MainWindow()
    {
        // App.Services must be built before this constructor runs. The log lines bracket
        // construction for startup tracing.
        AppLogger.Info("MainWindow: constructor iniciando.");
        this.InitializeComponent();
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 820));
        AppIcon.SetWindowIcon(this, App.Services.GetRequiredService<AppSettings>());
        Activated += OnActivated;
        AppLogger.Info("MainWindow: constructor terminado.");
    }
    /// <summary>Centra la ventana en la pantalla (primera activación).</summary>
    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Activated fires on every focus change, so the window is centred only the first time.
        if (_centered)
        {
            return;
        }
        _centered = true;
        WindowPlacement.CenterOnScreen(this);
    }
}
