namespace Drametia.Models;

/// <summary>Live transfer state tracked while a transfer runs.</summary>
public sealed class TransferSession
{
    public required TransferMetadata Metadata { get; init; }

    public required TransferDirection Direction { get; init; }

    public required CancellationTokenSource Cts { get; init; }

    public required List<TransferFileState> FileStates { get; init; }

    public TransferProgress Progress { get; init; } = new();

    /// <summary>Lock object for cross-thread access to the session.</summary>
    public object Sync { get; } = new();

    /// <summary>
    /// State, ConnectionKind and ErrorMessage are plain settable values. Access them under Sync
    /// when crossing threads.
    /// </summary>
    public TransferState State { get; set; }

    public TransferConnectionKind ConnectionKind { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>Where an incoming transfer's files are written.</summary>
    public string? DownloadDirectory { get; set; }

    /// <summary>The file currently being transferred, taken from <see cref="Progress"/>.</summary>
    public string CurrentFile => Progress.CurrentFile;

    /// <summary>
    /// Taken from Metadata, not from Progress.TotalBytes; the two are kept separately.
    /// </summary>
    public long TotalBytes => Metadata.TotalBytes;
}
