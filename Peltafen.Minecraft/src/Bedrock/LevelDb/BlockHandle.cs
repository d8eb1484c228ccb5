/*
 * Locates a block inside a stream by offset and size. FromVarInts decodes the pair from two
 * consecutive varints in a buffer, and ValidateAgainst checks that the whole span lies within the
 * stream before anything reads it.
 */
namespace Peltafen.Minecraft.Bedrock.LevelDb
{
    using System;
    using System.Buffers;
    using System.IO;

    public readonly struct BlockHandle
    {
        public long Offset { get; init; }
        public long Size { get; init; }

        public static BlockHandle FromVarInts(ReadOnlyMemory<byte> data)
        {
            var reader = new SequenceReader<byte>(new(data));
            return new BlockHandle
            {
                Offset = reader.ReadVarInt32(),
                Size = reader.ReadVarInt32()
            };
        }

        public void ValidateAgainst(Stream stream)
        {
            if (Offset < 0)
                throw new InvalidDataException($"Invalid block handle offset: {Offset}");
            if (Size < 0)
                throw new InvalidDataException($"Invalid block handle size: {Size}");

            // An offset equal to the stream length passes this check, and then only a size of 0
            // passes the next one.
            if (Offset > stream.Length)
                throw new InvalidDataException($"Block handle offset is out of bounds: {Offset} > {stream.Length}");
            // For example, with Length 100, Offset 90 and Size 20 this throws, because 110 > 100.
            if (Offset + Size > stream.Length)
                throw new InvalidDataException($"Block handle size is out of bounds: {Offset} + {Size} > {stream.Length}");
        }
    }
}
