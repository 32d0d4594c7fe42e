using System.Text.Json.Serialization;

namespace Drametia.Models;

/// <summary>One file's progress inside a transfer.</summary>
public sealed class TransferFileState
{
    public int FileIndex { get; set; }

    public required string RelativePath { get; set; }

    public required string FileName { get; set; }

    public long TotalSize { get; set; }

    /// <summary>Local final path; not serialized.</summary>
    [JsonIgnore]
    public string? FinalPath { get; set; }

    public bool Cancelled { get; set; }

    /// <summary>
    /// A set, so recording the same chunk twice still counts once in VerifiedBytes.
    /// </summary>
    public HashSet<long> VerifiedChunks { get; set; } = new();
}
