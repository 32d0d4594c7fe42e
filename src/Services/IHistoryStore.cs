using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>Persists the history of sent and received transfers.</summary>
public interface IHistoryStore
{
    /// <summary>Loads all history entries.</summary>
    Task<List<DownloadHistoryEntry>> LoadAsync(CancellationToken ct = default);

    /// <summary>Appends an entry to the history.</summary>
    Task AppendAsync(DownloadHistoryEntry entry, CancellationToken ct);

    /// <summary>Removes all entries.</summary>
    Task ClearAsync(CancellationToken ct);

    /// <summary>Removes all entries of one direction.</summary>
    Task ClearDirectionAsync(TransferDirection direction, CancellationToken ct = default);
}
