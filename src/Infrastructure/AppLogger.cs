/*
 * Appends timestamped, level-tagged lines to one log file per run, named from when the class is
 * first used, in the logs folder. Before the first write, the static constructor deletes older log
 * files. Every write goes through one lock, file errors are swallowed, and Debug messages are
 * discarded.
 */
namespace Drametia.Infrastructure;

public static class AppLogger
{
    private static readonly object Lock = new();
    /// <summary>
    /// Field initializers run before the static constructor, and reading LogDir creates the folder,
    /// so it exists by cleanup time.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        AppPaths.LogDir,
        $"pipa-{DateTime.Now:yyyyMMdd-HHmmss}.log");
    private static readonly int MaxLogAgeDays = 7;

    static AppLogger()
    {
        CleanupOldLogs();
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : message + Environment.NewLine + ex);
    public static void Debug(string message) { }

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (Lock)
        {
            try
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
                // Logging must never break the app.
            }
        }
    }

    private static void CleanupOldLogs()
    {
        try
        {
            if (!Directory.Exists(AppPaths.LogDir))
                return;

            // Both sides are UTC. With seven days, a file last written eight days ago is deleted,
            // and one written six days ago is kept.
            var cutoff = DateTime.UtcNow.AddDays(-MaxLogAgeDays);
            foreach (var file in Directory.EnumerateFiles(AppPaths.LogDir, "pipa-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                        File.Delete(file);
                }
                catch
                {
                    // La limpieza es de mejor esfuerzo.
                }
            }
        }
        catch
        {
            // Logging cleanup must never break the app.
        }
    }
}
