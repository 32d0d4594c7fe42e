using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Drametia.Infrastructure;

public static class AppVersion
{
    /// <summary>
    /// Tries the process path first, then the assembly location, and returns the first non-zero
    /// FileVersion or ProductVersion it finds.
    /// </summary>
    private static Version LoadFromExecutable()
    {
        // Durante la compilación (build de aplicación delegado), ProcessPath puede
        // apuntar al host de dotnet.exe; en ese caso usamos la ruta del ensamblado.
        foreach (var path in new[] { Environment.ProcessPath, Assembly.GetExecutingAssembly().Location })
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                continue;
            }

            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                // An all-zero version counts as unset, so ProductVersion and then the next path
                // are still tried.
                if (Version.TryParse(info.FileVersion, out var fileVersion) &&
                    fileVersion.Major + fileVersion.Minor + fileVersion.Build + fileVersion.Revision > 0)
                {
                    return fileVersion;
                }

                if (Version.TryParse(info.ProductVersion, out var productVersion) &&
                    productVersion.Major + productVersion.Minor + productVersion.Build + productVersion.Revision > 0)
                {
                    return productVersion;
                }
            }
            catch
            {
                // Si la versión no se puede leer, probamos la siguiente ruta.
            }
        }

        // Used when no path gives a usable version; 0.0.0 is the last resort.
        return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    }

    public static string Display => Current.ToString(3);

    /// <summary>
    /// Versión actual del ejecutable, leída de FileVersion/ProductVersion.
    /// </summary>
    public static Version Current { get; } = LoadFromExecutable();
}
