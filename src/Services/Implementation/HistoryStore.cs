using System.Text.Json;
using Drametia.Infrastructure;
using Drametia.Models;

namespace Drametia.Services.Implementation;

public sealed class HistoryStore : IHistoryStore
{
    private const int MaxEntries = 200;
    private const int MaxRetries = 12; // 100 + 200 + ... + 1200 ms between attempts; covers a slow AV/indexer scan
    /// <summary>
    /// The in-process gate is taken before FileLock, so only one task per process blocks a thread
    /// on the synchronous WaitOne.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    // Shared named semaphore: serializes HistoryStore across processes, e.g. a stale instance from a
    // previous client release and the one that just launched.
    // (Los semáforos con nombre solo existen en Windows; fuera de él basta uno del proceso.)
    private static readonly Semaphore FileLock = OperatingSystem.IsWindows() ? new(1, 1, @"Local\Drametia.HistoryStore") : new(1, 1);

    public async Task<List<DownloadHistoryEntry>> LoadAsync(CancellationToken ct)
    {
        var path = AppPaths.HistoryFile;
        // A missing file means empty history; a JSON null also becomes an empty list.
        if (!File.Exists(path)) { return []; }

        var attempt = 0;
        while (true)
        {
            try
            {
                // A writer in another process may be rewriting the file when we read it; the
                // exception filter retries on transient IO/access errors caused by that (reads take
                // no lock, so the read itself only ever sees a sharing violation mid-replace).
                return JsonSerializer.Deserialize(
                           await File.ReadAllTextAsync(path, ct),
                           HistoryJsonContext.Default.ListDownloadHistoryEntry)
                       ?? [];
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < MaxRetries)
            {
                // The delay grows by 100 ms per attempt, and cancellation during it propagates to
                // the caller.
                await Task.Delay(100 * (attempt + 1), ct);
                attempt++;
            }
            catch (Exception ex)
            {
                // Sin devolver una lista vacía: AppendAsync/ClearDirectionAsync la guardarían encima del historial.
                AppLogger.Error("No se pudo leer el historial de transferencias.", ex);
                // Cancellation of the read itself also lands here and is logged before being
                // rethrown.
                throw;
            }
        }
    }

    public async Task AppendAsync(DownloadHistoryEntry entry, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            // If the lock can't be taken in time, the entry is dropped without an exception.
            if (!WaitLock()) { return; }
            try
            {
                var list = await LoadAsync(ct);
                // Newest entries come first. With 200 stored, inserting one gives 201 and trimming
                // drops the oldest to return to 200.
                list.Insert(0, entry);
                if (list.Count > MaxEntries)
                {
                    list.RemoveRange(MaxEntries, list.Count - MaxEntries);
                }

                await SaveCoreAsync(list, ct);
            }
            finally
            {
                FileLock.Release();
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            if (!WaitLock()) { return; }
            try
            {
                // Writes without reading, so this works even when the current file can't be
                // parsed.
                await SaveCoreAsync([], ct);
            }
            finally
            {
                FileLock.Release();
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task ClearDirectionAsync(TransferDirection direction, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            if (!WaitLock()) { return; }
            try
            {
                // If loading throws, nothing is saved and the file stays as it was.
                var list = await LoadAsync(ct);
                list.RemoveAll(e => e.Direction == direction);
                await SaveCoreAsync(list, ct);
            }
            finally
            {
                FileLock.Release();
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    // Bounded wait for the cross-process semaphore. If a previous client release still owns it and is
    // shutting down, we'd rather drop this single history write than hang the transfer pipeline.
    private static bool WaitLock()
    {
        if (FileLock.WaitOne(TimeSpan.FromSeconds(10)))
        {
            return true;
        }

        AppLogger.Warn("No se pudo obtener el bloqueo del historial en 10s; se descarta la operación.");
        return false;
    }

    private static async Task SaveCoreAsync(List<DownloadHistoryEntry> list, CancellationToken ct)
    {
        var path = AppPaths.HistoryFile;
        // This fixed temp name is only written while FileLock is held.
        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(list, HistoryJsonContext.Default.ListDownloadHistoryEntry);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Retry the write+replace as a whole so a transient lock (AV scan, indexer handle) on either
        // step doesn't silently lose the entry.
        var attempt = 0;
        while (true)
        {
            try
            {
                await File.WriteAllTextAsync(tmp, json, ct);
                // Replacing by move means readers see either the old or the new file, never a
                // partial one.
                File.Move(tmp, path, overwrite: true);
                break;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < MaxRetries)
            {
                await Task.Delay(100 * (attempt + 1), ct);
                attempt++;
            }
            catch (Exception ex)
            {
                AppLogger.Error("No se pudo guardar el historial de transferencias.", ex);
                // After the last retry the error is logged and swallowed, so callers see success.
                break;
            }
        }
    }
}
