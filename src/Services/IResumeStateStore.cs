using System;
using System.Threading;
using System.Threading.Tasks;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>
/// Persists transfer state as a compact journal; see
/// <see cref="PersistedTransferState"/> for the record limitations (one shared
/// state per transfer ID, i.e. files of the same transfer persist sequentially).
/// </summary>
public interface IResumeStateStore
{
    /// <summary>Loads the state for a transfer ID, or a fresh one if none exists.</summary>
    Task<PersistedTransferState?> LoadAsync(Guid transferId, CancellationToken ct);

    /// <summary>Persists the state (atomically: temp file, then move).</summary>
    Task SaveAsync(PersistedTransferState state, CancellationToken ct);

    /// <summary>Deletes the state after a successful transfer.</summary>
    void Delete(Guid transferId);
}
