/*
 * Describes a file chosen for sending, with display text for its size and type.
 */
namespace Drametia.ViewModels;

public sealed class SendFileRowViewModel
{
    public required string FileName { get; init; }

    public required string FullPath { get; init; }

    public required long Size { get; init; }

    public string SizeText => MainViewModel.FormatBytes(Size);

    public string TypeText
    {
        get
        {
            var extension = Path.GetExtension(FileName);
            // A file without an extension, such as "README", shows "Archivo" instead of an empty
            // type.
            return string.IsNullOrWhiteSpace(extension) ? "Archivo" : extension;
        }
    }
}
