namespace Drametia.Models;

/// <summary>One file that arrived (or was sent) in a completed transfer.</summary>
public sealed class DownloadedFile
{
    /// <summary>
    /// FileName, RelativePath and FullPath are stored separately; none is derived from another
    /// here.
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>Path used inside the transfer, relative to the sender's root.</summary>
    public required string RelativePath { get; init; }

    /// <summary>Absolute path on this machine.</summary>
    public required string FullPath { get; init; }

    public required long Size { get; init; }
}
