/*
 * Encodes and decodes binary messages whose first byte marks them as data or control. Data frames
 * carry a fixed little-endian header (file index, chunk index, fragment index, payload length)
 * followed by the raw payload. Control frames carry UTF-8 text after the tag byte. A receiver can
 * branch on IsControl, then call DecodeControl or ReadDataHeader.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Drametia.Protocol;

public static class DataFrameCodec
{
    public const byte DataType = 0x01;
    public const byte ControlType = 0x02;
    /// <summary>
    /// 1 tag byte + 4 file index + 8 chunk index + 4 fragment index + 4 payload length = 21 bytes,
    /// so the payload starts at offset 21.
    /// </summary>
    public const int HeaderLength = 1 + 4 + 8 + 4 + 4;

    public static byte[] BuildData(int fileIndex, long chunkIndex, int fragmentIndex, ReadOnlySpan<byte> payload)
    {
        // Offsets 1, 5, 13 and 17 follow the field widths; for example, a 100-byte payload yields
        // a 121-byte array.
        var bytes = new byte[HeaderLength + payload.Length];
        bytes[0] = DataType;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(1), fileIndex);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(5), chunkIndex);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(13), fragmentIndex);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(17), payload.Length);
        payload.CopyTo(bytes.AsSpan(HeaderLength));
        return bytes;
    }

    public static byte[] BuildControl(string json)
    {
        var text = Encoding.UTF8.GetBytes(json);
        var bytes = new byte[1 + text.Length];
        bytes[0] = ControlType;
        text.CopyTo(bytes, 1);
        return bytes;
    }

    /// <summary>
    /// An empty message returns false instead of throwing.
    /// </summary>
    public static bool IsControl(ReadOnlySpan<byte> message) => message.Length > 0 && message[0] == ControlType;

    public static Frame ReadDataHeader(ReadOnlySpan<byte> message)
    {
        // Any message shorter than 21 bytes, or not tagged 0x01, is rejected before any field is
        // read.
        if (message.Length < HeaderLength) throw new InvalidDataException("Mensaje binario demasiado corto para ser un frame de datos.");
        if (message[0] != DataType) throw new InvalidDataException($"Tipo de frame inesperado: 0x{message[0]:x2}.");
        return new Frame(
            BinaryPrimitives.ReadInt32LittleEndian(message.Slice(1)),
            BinaryPrimitives.ReadInt64LittleEndian(message.Slice(5)),
            BinaryPrimitives.ReadInt32LittleEndian(message.Slice(13)),
            BinaryPrimitives.ReadInt32LittleEndian(message.Slice(17)));
    }

    public static string DecodeControl(ReadOnlySpan<byte> message)
    {
        // A message holding only the tag byte counts as empty; the slice skips that byte.
        if (message.Length <= 1) throw new InvalidDataException("Frame de control vacío.");
        return Encoding.UTF8.GetString(message[1..]);
    }

    public readonly record struct Frame(int FileIndex, long ChunkIndex, int FragmentIndex, int PayloadLength);
}
