/*
 * Wire form of a transfer's metadata, holding the file list and the chunking totals; the protocol
 * version is 1 unless it is set.
 */
namespace Drametia.Protocol;

public sealed class TransferMetadataDto
{
    public required Guid TransferId { get; set; }

    public required string HumanCode { get; set; }

    public int ProtocolVersion { get; set; } = 1;

    public required List<TransferFileDto> Files { get; set; }

    public required long ChunkSizeBytes { get; set; }

    public required long TotalBytes { get; set; }

    public required long TotalChunks { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }
}
