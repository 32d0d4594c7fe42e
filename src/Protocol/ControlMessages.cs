/*
 * Defines the JSON control messages of a transfer protocol as subclasses of one abstract base. The
 * "Type" property in the JSON picks the concrete class, both when serializing and when
 * deserializing. ControlCodec turns a message into a JSON string and back through the type info in
 * ControlMessagesJsonContext. Chunk messages identify their target by file index, chunk index and
 * a sequence number, so an acknowledgement can be matched to the chunk it answers.
 */
using System.Text.Json.Serialization;

namespace Drametia.Protocol;

/// <summary>
/// Each string here is the exact value written to and read from the Type property. Renaming one
/// means a peer still sending the old value can no longer be read.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
[JsonDerivedType(typeof(ControlHello), "hello")]
[JsonDerivedType(typeof(ControlHelloAck), "hello_ack")]
[JsonDerivedType(typeof(ControlResume), "resume")]
[JsonDerivedType(typeof(ControlChunkBegin), "chunk_begin")]
[JsonDerivedType(typeof(ControlChunkEnd), "chunk_end")]
[JsonDerivedType(typeof(ControlChunkAck), "chunk_ack")]
[JsonDerivedType(typeof(ControlFileComplete), "file_complete")]
[JsonDerivedType(typeof(ControlFileAck), "file_ack")]
[JsonDerivedType(typeof(ControlTransferComplete), "transfer_complete")]
[JsonDerivedType(typeof(ControlCancel), "cancel")]
[JsonDerivedType(typeof(ControlFileCancel), "file_cancel")]
[JsonDerivedType(typeof(ControlError), "error")]
public abstract class ControlMessage;

public sealed class ControlHello : ControlMessage
{
    /// <summary>
    /// The initializer applies when a sender leaves Version out, so a missing field reads as
    /// version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public required string Role { get; set; }
    public required string TransferId { get; set; }
}

public sealed class ControlHelloAck : ControlMessage
{
    public int Version { get; set; } = 1;
}

/// <summary>
/// This is a nested entry of ControlResume and not a ControlMessage, so it carries no Type
/// discriminator of its own.
/// </summary>
public sealed class ControlResumeFile
{
    public required int FileIndex { get; set; }
    /// <summary>
    /// Because the property is marked required, System.Text.Json rejects JSON that lacks it instead
    /// of leaving it null.
    /// </summary>
    public required List<long> VerifiedChunks { get; set; }
    public bool Cancelled { get; set; }
}

public sealed class ControlResume : ControlMessage
{
    public required List<ControlResumeFile> Files { get; set; }
}

public sealed class ControlChunkBegin : ControlMessage
{
    public required long Seq { get; set; }
    public required int FileIndex { get; set; }
    public required long ChunkIndex { get; set; }
    public required long ChunkBytes { get; set; }
    public required string ChunkHash { get; set; }
    public required int FragmentCount { get; set; }
}

public sealed class ControlChunkEnd : ControlMessage
{
    public required long Seq { get; set; }
    public required int FileIndex { get; set; }
    public required long ChunkIndex { get; set; }
}

public sealed class ControlChunkAck : ControlMessage
{
    public required long Seq { get; set; }
    public required int FileIndex { get; set; }
    public required long ChunkIndex { get; set; }
    public required bool Ok { get; set; }
    public string? Error { get; set; }
}

public sealed class ControlFileComplete : ControlMessage
{
    public required int FileIndex { get; set; }
    public required string FinalHash { get; set; }
}

public sealed class ControlFileAck : ControlMessage
{
    public required int FileIndex { get; set; }
    public required bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// This message has no fields, so its JSON carries only the Type discriminator.
/// </summary>
public sealed class ControlTransferComplete : ControlMessage;

public sealed class ControlCancel : ControlMessage
{
    public string? Reason { get; set; }
}

public sealed class ControlFileCancel : ControlMessage
{
    public required int FileIndex { get; set; }
    public string? Reason { get; set; }
}

public sealed class ControlError : ControlMessage
{
    public required string Code { get; set; }
    public string? Message { get; set; }
}

public static class ControlCodec
{
    public static string Serialize(ControlMessage message) =>
        System.Text.Json.JsonSerializer.Serialize(message, ControlMessagesJsonContext.Default.ControlMessage);

    /// <summary>
    /// Null comes back only for the JSON literal null. Malformed input or an unknown discriminator
    /// makes the serializer throw instead.
    /// </summary>
    public static ControlMessage? Deserialize(string json) =>
        System.Text.Json.JsonSerializer.Deserialize(json, ControlMessagesJsonContext.Default.ControlMessage);
}
