namespace Drametia.Models;

/// <summary>A file to be sent to a peer.</summary>
public sealed class TransferFileInfo
{
    public required string RelativePath { get; init; }

    public required string FileName { get; init; }

    /// <summary>
    /// Unlike TransferFileDto, this carries FullPath, a path on this machine.
    /// </summary>
    public required string FullPath { get; init; }

    public required long Size { get; init; }
}
