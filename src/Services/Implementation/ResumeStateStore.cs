/*
 * Stores resume state as one JSON file per transfer id under the app's state directory, and every
 * operation derives the same path from the id. Errors are logged and swallowed, so a failed load
 * returns null like a missing file, and failed saves or deletes stay silent.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;

namespace Drametia.Services.Implementation;

public sealed class ResumeStateStore : IResumeStateStore
{
    public async Task<PersistedTransferState?> LoadAsync(Guid transferId, CancellationToken ct)
    {
        string path = StatePath(transferId);
        // No file means nothing was saved, so this returns null without logging.
        if (!File.Exists(path)) return null;
        try
        {
            string json = await File.ReadAllTextAsync(path, ct);
            return JsonSerializer.Deserialize(json, ResumeStateJsonContext.Default.PersistedTransferState);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"No se pudo leer el estado de reanudación {transferId:N}.", ex);
            return null;
        }
    }

    public async Task SaveAsync(PersistedTransferState state, CancellationToken ct)
    {
        string path = StatePath(state.TransferId);
        string tmp = path + ".tmp";
        try
        {
            string json = JsonSerializer.Serialize(state, ResumeStateJsonContext.Default.PersistedTransferState);
            // Writing to a .tmp sibling first means the real file is replaced only after the full
            // JSON is written, so an interrupted write leaves the previous state intact.
            await File.WriteAllTextAsync(tmp, json, ct);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"No se pudo guardar el estado de reanudación {state.TransferId:N}.", ex);
        }
    }

    public void Delete(Guid transferId)
    {
        try
        {
            File.Delete(StatePath(transferId));
        }
        catch (Exception ex)
        {
            AppLogger.Error($"No se pudo eliminar el estado {transferId:N}.", ex);
        }
    }

    /// <summary>
    /// Format N writes the id as 32 hex digits without hyphens.
    /// </summary>
    private static string StatePath(Guid transferId)
        => Path.Combine(AppPaths.StateDir, $"transfer-{transferId:N}.json");
}
