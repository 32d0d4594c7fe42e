/*
 * Describes one file on the wire by its relative path, name and size.
 */
namespace Drametia.Protocol;

public sealed class TransferFileDto
{
    public required string RelativePath { get; set; }

    public required string FileName { get; set; }

    public required long Size { get; set; }
}
