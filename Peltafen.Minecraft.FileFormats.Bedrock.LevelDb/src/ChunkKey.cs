/*
 * Decodes and builds the binary keys that address chunk data by position. A key holds
 * little-endian X and Z, an optional 4-byte dimension, a type byte, and, only when that byte is
 * 0x2F, a trailing sub-chunk index. Decode tells the shapes apart by total length and by the byte
 * in the type slot, and returns null for anything else. The encoders use the longer layout only
 * for a nonzero dimension.
 */
using System;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public struct ChunkKey
{
    public int X;
    public int Z;
    public int Dimension;
    public ChunkKeyType Type;
    public sbyte SubChunkIndex;

    /// <summary>
    /// These are the total lengths Decode accepts. The two subsets split them by whether a 4-byte
    /// dimension is present.
    /// </summary>
    public static int[] ValidLengths = [9, 10, 13, 14];
    public static int[] ValidLengthsWithDimension = [13, 14];
    public static int[] ValidLengthsWithoutDimension = [9, 10];


    public static ChunkKey? Decode(ReadOnlySpan<byte> value)
    {
        var l = value.Length;
        switch (l)
        {
            case 9:
                // At length 9 the type byte is at index 8. A value of 0x2F is rejected there
                // because Decode accepts that type only in the 10-byte form, which carries an
                // index.
                if (value[8] == 0x2F) // '/'
                    // not a chunk key
                    return null;

                return new ChunkKey
                {
                    X = BinaryPrimitives.ReadInt32LittleEndian(value[..4]),
                    Z = BinaryPrimitives.ReadInt32LittleEndian(value[4..]),
                    Type = (ChunkKeyType)value[8]
                };

            case 10:
                if (value[8] != 0x2F) return null;

                return new ChunkKey
                {
                    X = BinaryPrimitives.ReadInt32LittleEndian(value[..4]),
                    Z = BinaryPrimitives.ReadInt32LittleEndian(value[4..]),
                    Type = (ChunkKeyType)value[8],
                    SubChunkIndex = (sbyte)value[9]
                };

            case 13:
                if (value[12] == 0x2F) // '/'
                    // not a chunk key
                    return null;

                return new ChunkKey
                {
                    X = BinaryPrimitives.ReadInt32LittleEndian(value[..4]),
                    Z = BinaryPrimitives.ReadInt32LittleEndian(value[4..8]),
                    Dimension = BinaryPrimitives.ReadInt32LittleEndian(value[8..]),
                    Type = (ChunkKeyType)value[12]
                };

            case 14:
                if (value[12] != 0x2F) return null;

                return new ChunkKey
                {
                    X = BinaryPrimitives.ReadInt32LittleEndian(value[..4]),
                    Z = BinaryPrimitives.ReadInt32LittleEndian(value[4..8]),
                    Dimension = BinaryPrimitives.ReadInt32LittleEndian(value[8..]),
                    Type = (ChunkKeyType)value[12],
                    SubChunkIndex = (sbyte)value[13]
                };
        }

        return null;
    }

    public static byte[] EncodePosition(int x, int z, int dimension = 0)
    {
        // Dimension 0 is encoded by leaving it out, so EncodePosition(1, 2) yields 8 bytes. This
        // matches Decode, which leaves Dimension at 0 for the short layouts.
        var bytes = new byte[dimension == 0 ? 8 : 12];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(), x);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), z);
        if (dimension != 0) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), dimension);

        return bytes;
    }

    public static byte[] EncodePositionAndType(int x, int z, ChunkKeyType type, int dimension = 0)
    {
        var bytes = new byte[dimension == 0 ? 9 : 13];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(), x);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), z);
        if (dimension != 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), dimension);
            // The type byte goes right after the position: at index 12 with a dimension and at
            // index 8 without, which is where Decode reads it.
            bytes[12] = (byte)type;
        }
        else
        {
            bytes[8] = (byte)type;
        }

        return bytes;
    }
}
