/*
 * Builds paths under a Drametia folder in the user's local application data, plus a Drametia
 * folder under the user's Downloads. StateDir and LogDir create their folder on each read, so
 * callers get an existing directory. The other properties create nothing.
 */
namespace Drametia.Infrastructure;

public static class AppPaths
{
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drametia");

    public static string StateDir
    {
        get
        {
            var path = Path.Combine(AppDataDir, "state");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string LogDir
    {
        get
        {
            var path = Path.Combine(AppDataDir, "logs");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string DefaultDownloadDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Drametia");

    /// <summary>
    /// AppDataDir is only created as a side effect of reading StateDir or LogDir.
    /// </summary>
    public static string HistoryFile => Path.Combine(AppDataDir, "history.json");

    /// <summary>Ajustes del usuario.</summary>
    public static string UserSettingsFile => Path.Combine(AppDataDir, "user.settings.json");
}
