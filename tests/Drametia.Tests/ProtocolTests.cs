/*
 * Tests DataFrameCodec and ControlCodec: data frames carry a fixed-length header followed by the
 * payload, and control frames carry polymorphic control messages. Malformed input of either kind
 * must throw InvalidDataException.
 */
using System.IO;
using Drametia.Protocol;

namespace Drametia.Tests;

public class ProtocolTests
{
    [Fact]
    public void DataFrame_RoundTripsHeaderAndPayload_AndRejectsShortOrWrongType()
    {
        var payload = new byte[] { 1, 2, 3, 250 };
        // The second value, 1L << 33, is beyond Int32 range, so the round trip checks that it is
        // kept at full 64 bits.
        var frame = DataFrameCodec.BuildData(3, 1L << 33, 7, payload);

        Assert.False(DataFrameCodec.IsControl(frame));
        var header = DataFrameCodec.ReadDataHeader(frame);
        Assert.Equal(new DataFrameCodec.Frame(3, 1L << 33, 7, payload.Length), header);
        // The payload starts right after the HeaderLength header bytes.
        Assert.Equal(payload, frame[DataFrameCodec.HeaderLength..]);

        // A buffer one byte short of a header is rejected, and so is a control frame passed to the
        // data-header reader.
        Assert.Throws<InvalidDataException>(() => DataFrameCodec.ReadDataHeader(frame.AsSpan(0, DataFrameCodec.HeaderLength - 1)));
        Assert.Throws<InvalidDataException>(() => DataFrameCodec.ReadDataHeader(DataFrameCodec.BuildControl(new string('x', 40))));
    }

    [Fact]
    public void ControlFrame_CarriesPolymorphicMessages()
    {
        var chunk = new ControlChunkBegin { Seq = 5, FileIndex = 1, ChunkIndex = 9, ChunkBytes = 4096, ChunkHash = "ab", FragmentCount = 2 };
        var frame = DataFrameCodec.BuildControl(ControlCodec.Serialize(chunk));

        Assert.True(DataFrameCodec.IsControl(frame));
        // The concrete message type is restored from the serialized form, not just the base type.
        var back = Assert.IsType<ControlChunkBegin>(ControlCodec.Deserialize(DataFrameCodec.DecodeControl(frame)));
        Assert.Equal((5L, 1, 9L, 4096L, "ab", 2), (back.Seq, back.FileIndex, back.ChunkIndex, back.ChunkBytes, back.ChunkHash, back.FragmentCount));

        var cancel = Assert.IsType<ControlFileCancel>(ControlCodec.Deserialize(ControlCodec.Serialize(new ControlFileCancel { FileIndex = 2, Reason = "x" })));
        Assert.Equal(2, cancel.FileIndex);
        // A control frame with only its type byte and no body is rejected.
        Assert.Throws<InvalidDataException>(() => DataFrameCodec.DecodeControl(new byte[] { DataFrameCodec.ControlType }));
    }
}
