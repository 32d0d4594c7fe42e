/*
 * Flattens chosen files and folders into transfer entries and opens sources for async reading. On
 * the receiving side, it maps relative paths into the download folder and refuses any path that
 * resolves outside it. PartialPathFor derives a sibling path with a fixed suffix. CommitPartial
 * renames that path onto the final name.
 */
using Drametia.Infrastructure;
using Drametia.Models;

namespace Drametia.Services.Implementation;

/// <summary>
/// Implementación de <see cref="IFileService"/> basada en System.IO.
/// </summary>
public sealed class FileService : IFileService
{
    private const string PartialSuffix = ".pipapart";

    /// <summary>
    /// Entries follow input order. Missing paths are logged and skipped. Any exception is logged
    /// and rethrown, which aborts the whole call.
    /// </summary>
    public IReadOnlyList<TransferFileInfo> Enumerate(IEnumerable<string> paths)
    {
        var result = new List<TransferFileInfo>();
        foreach (var path in paths)
        {
            AddPath(path, result);
        }
        return result;
    }

    private static void AddPath(string path, List<TransferFileInfo> result)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // A single file's relative path is just its name, so its parent folders are not
            // recreated.
            if (File.Exists(full))
            {
                var fi = new FileInfo(full);
                result.Add(new TransferFileInfo
                {
                    RelativePath = fi.Name,
                    FileName = fi.Name,
                    FullPath = fi.FullName,
                    Size = fi.Length
                });
            }
            else if (Directory.Exists(full))
            {
                var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(full));
                // For folder C:\docs holding C:\docs\a\b.txt, the relative path is "a\b.txt". The
                // folder's own name is excluded.
                foreach (var file in Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories))
                {
                    var fi = new FileInfo(file);
                    result.Add(new TransferFileInfo
                    {
                        RelativePath = Path.GetRelativePath(baseDir, file),
                        FileName = fi.Name,
                        FullPath = fi.FullName,
                        Size = fi.Length
                    });
                }
            }
            else
            {
                AppLogger.Warn($"Ruta no encontrada al enumerar: {path}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error enumerando '{path}'.", ex);
            throw;
        }
    }

    public Stream OpenRead(string fullPath)
    {
        // Uses a 128 KiB buffer. FileShare.Read lets others read the file but not write to it
        // while it is open.
        return new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
    }

    public string PrepareDestination(string downloadDir, string relativePath)
    {
        var finalPath = Path.Combine(downloadDir, relativePath);
        // An empty download folder resolves against the current directory.
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(downloadDir) ? "." : downloadDir);
        // The trailing separator stops a sibling such as "C:\dl2" from matching base "C:\dl". So
        // "..\dl2\x" throws.
        var basePrefix = baseFull.EndsWith(Path.DirectorySeparatorChar) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        var targetFull = Path.GetFullPath(Path.Combine(baseFull, relativePath));
        if (!targetFull.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"La ruta '{relativePath}' queda fuera de la carpeta de descargas.");
        }
        var parent = Path.GetDirectoryName(finalPath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        return finalPath;
    }

    public string PartialPathFor(string finalPath) => finalPath + PartialSuffix;

    public void CommitPartial(string partialPath, string finalPath)
    {
        // Nothing happens if the partial file is absent. An existing final file is deleted first
        // because File.Move fails when its destination exists.
        if (File.Exists(partialPath))
        {
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }
            File.Move(partialPath, finalPath);
        }
    }
}
