/*
 * Holds the record of one finished transfer: its identifiers, direction, completion time, optional
 * destination folder, byte total and the files involved.
 */
namespace Drametia.Models;

/// <summary>A completed transfer kept in the download history.</summary>
public sealed class DownloadHistoryEntry
{
    public required Guid TransferId { get; init; }

    public required string HumanCode { get; init; }

    public required TransferDirection Direction { get; init; }

    public required DateTimeOffset CompletedAtUtc { get; init; }

    public string? DestinationDirectory { get; init; }

    public required long TotalBytes { get; init; }

    public required List<DownloadedFile> Files { get; set; }
}
