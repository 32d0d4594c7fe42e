using System.Collections.Generic;
using System.IO;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>
/// Encapsulates all local file system access.
/// Enumeration, partial-download layout, and the final move into place.
/// </summary>
public interface IFileService
{
    /// <summary>Flattens the selected paths into individual files.</summary>
    IReadOnlyList<TransferFileInfo> Enumerate(IEnumerable<string> paths);

    /// <summary>Opens a file read-only.</summary>
    Stream OpenRead(string fullPath);

    /// <summary>Creates the on-disk destination for an incoming file and returns its final path.</summary>
    string PrepareDestination(string downloadDir, string relativePath);

    /// <summary>The partial path that has to carry the transfer-ID prefix for resume safety.</summary>
    string PartialPathFor(string finalPath);

    /// <summary>Moves the verified partial file into its final location.</summary>
    void CommitPartial(string partialPath, string finalPath);
}
