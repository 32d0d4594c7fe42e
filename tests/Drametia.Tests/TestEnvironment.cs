/*
 * Gives the whole test run its own temporary data folder and hands out fresh subfolders.
 */
using System.Runtime.CompilerServices;

namespace Drametia.Tests;

/// <summary>Carpeta de datos propia para las pruebas: AppPaths cuelga de LocalApplicationData.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// The process id in the folder name keeps separate test runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "drametia-tests-" + Environment.ProcessId);

    /// <summary>
    /// ModuleInitializer runs before any test code in the assembly, so both variables are set
    /// before any service reads its data path.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "data"));
    }

    public static string NewDir(string name)
    {
        // An 8-hex-character suffix makes repeated names like "origen" distinct.
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
