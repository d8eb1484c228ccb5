/*
 * Decodes and builds chunk database keys. A key holds X and Z as little-endian int32s, an optional
 * int32 dimension, and a type byte, followed by a sub-chunk index byte when the type byte is 47.
 * Decode chooses the layout from the key length and returns null for any other length or when the
 * type byte does not match that length. The encoders write only the position, or the position plus
 * type, and omit the dimension when it is 0.
 */
namespace Peltafen.Minecraft.Bedrock.LevelDb;

using Peltafen.Minecraft.Geometry;
using System;
using System.Buffers.Binary;

public struct ChunkKey
{
    /// <summary>
    /// These are the key lengths Decode accepts, grouped by whether bytes 8-11 hold a dimension.
    /// </summary>
    public static int[] ValidLengthsWithDimension = { 13, 14 };
    public static int[] ValidLengthsWithoutDimension = { 9, 10 };
    public static int[] ValidLengths = { 9, 10, 13, 14 };

    public int X;
    public int Z;
    public int Dimension;

    public ChunkKeyType Type;
    public sbyte SubChunkIndex;

    public static ChunkKey? Decode(ReadOnlySpan<byte> key)
    {
        return key.Length switch
        {
            9 when key[8] != 47 => new ChunkKey
            {
                X = BinaryPrimitives.ReadInt32LittleEndian(key[..4]),
                Z = BinaryPrimitives.ReadInt32LittleEndian(key[4..]),
                Type = (ChunkKeyType)key[8]
            },
            10 when key[8] == 47 => new ChunkKey
            {
                X = BinaryPrimitives.ReadInt32LittleEndian(key[..4]),
                Z = BinaryPrimitives.ReadInt32LittleEndian(key[4..]),
                Type = (ChunkKeyType)key[8],
                SubChunkIndex = (sbyte)key[9]
            },
            13 when key[12] != 47 => new ChunkKey
            {
                X = BinaryPrimitives.ReadInt32LittleEndian(key[..4]),
                Z = BinaryPrimitives.ReadInt32LittleEndian(key[4..]),
                Dimension = BinaryPrimitives.ReadInt32LittleEndian(key[8..]),
                Type = (ChunkKeyType)key[12]
            },
            14 when key[12] == 47 => new ChunkKey
            {
                X = BinaryPrimitives.ReadInt32LittleEndian(key[..4]),
                Z = BinaryPrimitives.ReadInt32LittleEndian(key[4..]),
                Dimension = BinaryPrimitives.ReadInt32LittleEndian(key[8..]),
                Type = (ChunkKeyType)key[12],
                SubChunkIndex = (sbyte)key[13]
            },
            _ => null
        };
    }

    /// <summary>
    /// Dimension 0 selects the 8-byte form. For example, X=1 and Z=-1 give 01 00 00 00 FF FF FF FF.
    /// </summary>
    public static byte[] EncodePosition(ChunkPoint chunkPoint, int dimensionNumber = 0)
    {
        var bytes = new byte[dimensionNumber == 0 ? 8 : 12];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(), chunkPoint.X);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), chunkPoint.Z);
        if (dimensionNumber != 0)
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), dimensionNumber);
        return bytes;
    }

    /// <summary>
    /// The type byte goes at index 8 or index 12, depending on whether a dimension was written.
    /// </summary>
    public static byte[] EncodePositionAndType(ChunkPoint chunkPoint, ChunkKeyType type, int dimensionNumber = 0)
    {
        var bytes = new byte[dimensionNumber == 0 ? 9 : 13];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(), chunkPoint.X);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), chunkPoint.Z);
        if (dimensionNumber != 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), dimensionNumber);
            bytes[12] = (byte)type;
        }
        else
        {
            bytes[8] = (byte)type;
        }
        return bytes;
    }
}
