namespace Drametia.Models;

/// <summary>
/// Immutable snapshot of a transfer's file list and chunking parameters. It does not carry
/// per-file verified state; that lives in <see cref="TransferFileState"/>.
/// </summary>
public sealed class TransferMetadata
{
    /// <summary>
    /// Default for ProtocolVersion; TransferMetadataDto sets its own default of 1 separately.
    /// </summary>
    public const int CurrentProtocolVersion = 1;

    public required Guid TransferId { get; init; }

    public required string HumanCode { get; init; }

    public int ProtocolVersion { get; init; } = CurrentProtocolVersion;

    public required IReadOnlyList<TransferFileInfo> Files { get; init; }

    public required long ChunkSizeBytes { get; init; }

    /// <summary>Sum of all file sizes.</summary>
    public required long TotalBytes { get; init; }

    /// <summary>Total chunk count across all files.</summary>
    public required long TotalChunks { get; init; }

    /// <summary>
    /// Not required, so it stays at the default DateTimeOffset when unset.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }
}
