/*
 * Locates a block inside a file by offset and size, decodes both from consecutive varints, and
 * checks them against a stream's length before the block is read.
 */
using System;
using System.Buffers;
using System.IO;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public readonly struct BlockHandle
{
    public long Offset { get; init; }
    public long Size { get; init; }

    /// <summary>
    /// Offset is decoded before Size, so the encoded bytes must hold the offset varint first.
    /// </summary>
    public static BlockHandle FromVarInts(ReadOnlyMemory<byte> src)
    {
        var reader = new SequenceReader<byte>(new ReadOnlySequence<byte>(src));

        return new BlockHandle
        {
            Offset = reader.ReadVarInt32(),
            Size = reader.ReadVarInt32()
        };
    }

    /// <summary>
    /// Negative values are rejected first so the bounds checks compare real positions. An offset
    /// equal to the length passes only when Size is zero. Example: with Length 100, Offset 90 and
    /// Size 20, the last check fails because 110 &gt; 100.
    /// </summary>
    public void ValidateAgainst(Stream file)
    {
        if (Offset < 0)
            throw new InvalidDataException($"Invalid block handle offset: {Offset}");
        if (Size < 0)
            throw new InvalidDataException($"Invalid block handle size: {Size}");
        if (Offset > file.Length)
            throw new InvalidDataException($"Block handle offset is out of bounds: {Offset} > {file.Length}");
        if (Offset + Size > file.Length)
            throw new InvalidDataException($"Block handle size is out of bounds: {Offset} + {Size} > {file.Length}");
    }
}
