/*
 * Describes an offered transfer for display. It checks that the offer is valid and builds a title
 * from the single file name or the file count, plus a details line.
 */
using System.Linq;

namespace Drametia.Models;

/// <summary>An incoming transfer offer awaiting the user's accept decision.</summary>
public sealed record TransferInvite(Guid TransferId, string HumanCode, TransferMetadata Metadata, ServerDevice Sender)
{
    public bool IsValid =>
        TransferId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(HumanCode) &&
        Metadata is { Files.Count: > 0 } &&
        Sender is not null;

    public string Title => Metadata.Files.Count == 1
        ? Metadata.Files[0].FileName
        : $"{Metadata.Files.Count} archivos";

    public string Details
    {
        get
        {
            // At most six names are listed. With nine files, the line ends with ", … (3 más)"
            // followed by the formatted total size.
            var names = string.Join(", ", Metadata.Files.Take(6).Select(f => f.FileName));
            if (Metadata.Files.Count > 6)
            {
                names += $", … ({Metadata.Files.Count - 6} más)";
            }

            return names + " · " + TransferDisplay.FormatBytes(Metadata.TotalBytes);
        }
    }
}
