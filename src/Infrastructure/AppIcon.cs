/*
 * Maps the configured logo and icon file names to paths that exist on disk and applies the icon to
 * a window. A missing or rejected icon file is logged as a warning instead of being thrown.
 * Relative names are resolved against the app's base directory.
 */
namespace Drametia.Infrastructure;

/// <summary>Resolves the configured logo/icon files and applies the window icon.</summary>
public static class AppIcon
{
    public static string? GetLogoPath(AppSettings settings)
    {
        string path = Resolve(settings.Appearance.LogoFile);
        return File.Exists(path) ? path : null;
    }

    public static string? GetIconPath(AppSettings settings)
    {
        string path = Resolve(settings.Appearance.IconFile);
        return File.Exists(path) ? path : null;
    }

    public static void SetWindowIcon(Microsoft.UI.Xaml.Window window, AppSettings settings)
    {
        string? path = GetIconPath(settings);
        if (path is null)
        {
            AppLogger.Warn($"No se encontró el icono configurado '{settings.Appearance.IconFile}'; se usa el predeterminado.");
            return;
        }

        // A failure inside SetIcon is caught, so a bad icon file cannot stop window setup.
        try
        {
            window.AppWindow.SetIcon(path);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"No se pudo aplicar el icono '{path}': {ex.Message}");
        }
    }

    private static string Resolve(string relative)
    {
        // A blank setting gives an empty path, which File.Exists reports as missing, so both
        // getters then return null.
        if (string.IsNullOrWhiteSpace(relative))
        {
            return string.Empty;
        }

        return Path.IsPathRooted(relative)
            ? relative
            : Path.Combine(AppContext.BaseDirectory, relative);
    }
}
