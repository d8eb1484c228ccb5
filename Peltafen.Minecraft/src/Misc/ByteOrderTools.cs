/*
 * Converts big-endian integers to host order by always reversing their bytes, so results are right
 * only on little-endian hosts; the host byte order is never checked.
 */
using System.Buffers.Binary;

namespace Peltafen.Minecraft.Misc;

/// <summary>
/// Routines for converting data when running on little endian systems
/// </summary>
public static class ByteOrderTools
{
    public static ushort FromBigEndian(ushort value)
    {
        // For example, 0x1234 becomes 0x3412.
        return BinaryPrimitives.ReverseEndianness(value);
    }

    public static uint FromBigEndian(uint value)
    {
        return BinaryPrimitives.ReverseEndianness(value);
    }

    public static ulong FromBigEndian(ulong value)
    {
        return BinaryPrimitives.ReverseEndianness(value);
    }

    public static short FromBigEndian(short value)
    {
        return BinaryPrimitives.ReverseEndianness(value);
    }

    public static int FromBigEndian(int value)
    {
        return BinaryPrimitives.ReverseEndianness(value);
    }

    public static long FromBigEndian(long value)
    {
        return BinaryPrimitives.ReverseEndianness(value);
    }

    public static void ConvertFromBigEndian(int[] data)
    {
        // Reverses each element in place, so the caller's array is changed and nothing new is
        // allocated.
        for(var i = 0; i < data.Length; ++i)
            data[i] = BinaryPrimitives.ReverseEndianness(data[i]);
    }

    public static void ConvertFromBigEndian(long[] data)
    {
        for(var i = 0; i < data.Length; ++i)
            data[i] = BinaryPrimitives.ReverseEndianness(data[i]);
    }
}
