/*
 * Stores a transfer's saved state and works out how many bytes are verified by adding up the real
 * size of every verified chunk in every file.
 */
namespace Drametia.Models;

/// <summary>
/// The persisted state of a transfer. VerifiedBytes is computed from each file's verified chunks.
/// </summary>
public sealed class PersistedTransferState
{
    public required Guid TransferId { get; init; }

    public required string HumanCode { get; init; }

    public required TransferDirection Direction { get; init; }

    public required long ChunkSizeBytes { get; init; }

    public required long TotalBytes { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    public required List<TransferFileState> Files { get; set; }

    public long VerifiedBytes
    {
        get
        {
            long total = 0;
            foreach (TransferFileState file in Files)
            {
                foreach (long chunk in file.VerifiedChunks)
                {
                    total += ChunkSizeOf(file, chunk);
                }
            }

            return total;
        }
    }

    private long ChunkSizeOf(TransferFileState file, long chunkIndex)
    {
        // Every chunk has the full size except the last chunk of each file. With 4 MiB chunks and
        // a 10 MiB file, chunk 2 counts 2 MiB and chunk 3 counts nothing.
        long offset = chunkIndex * ChunkSizeBytes;
        if (offset >= file.TotalSize)
        {
            return 0;
        }

        return Math.Min(ChunkSizeBytes, file.TotalSize - offset);
    }
}
