/*
 * Reading helpers for a byte SequenceReader that throw EndOfStreamException when the data runs
 * out, instead of returning false.
 */
using System.Buffers;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public static class SequenceReaderExtensions
{
    public static int ReadInt32BE(this ref SequenceReader<byte> reader)
    {
        if (!reader.TryReadBigEndian(out int value))
            throw new EndOfStreamException("End of sequence");
        return value;
    }

    public static int ReadVarInt32(this ref SequenceReader<byte> reader)
    {
        uint result = 0;

        for (var shift = 0; shift <= 28; shift += 7)
        {
            if (!reader.TryRead(out var b))
                throw new EndOfStreamException("End of sequence");

            // Each byte adds its low seven bits, lowest group first. The bytes 0xAC 0x02 give 0x2C
            // + (2 << 7) = 300.
            result |= (uint)(b & 0x7F) << shift;

            if ((b & 0x80) == 0)
                return (int)result;
        }

        throw new InvalidDataException("VarInt sequence is too long for Int32");
    }
}
