/*
 * Opens the user administration window, sets its title and icon from the app settings, then sizes
 * it to 960 by 620 and centres it on its display.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Drametia.Infrastructure;

namespace Drametia;

public sealed partial class AdminWindow : Window
{
    private const int Width = 960;
    private const int Height = 620;

    public AdminWindow()
    {
        AppLogger.Info("AdminWindow: creando ventana de administración.");
        InitializeComponent();
        Title = "Administración de usuarios";

        AppIcon.SetWindowIcon(this, App.Services.GetRequiredService<AppSettings>());
        CenterOnScreen();
        AppLogger.Info("AdminWindow: lista.");
    }

    private void CenterOnScreen()
    {
        // The primary display is used when the window's own display can't be resolved.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // For example, a 1920-wide work area at X 0 gives (1920 - 960) / 2 = 480.
        int x = area.X + (area.Width - Width) / 2;
        int y = area.Y + (area.Height - Height) / 2;
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x, y, Width, Height));
    }
}
