/*
 * Writes and reads signed shorts and ints as zigzag-mapped variable-length bytes: each byte
 * carries seven bits, lowest first, and its top bit is set when more bytes follow. Each method
 * advances index past the bytes it handles, so calls can be chained through one buffer.
 */
using System.Runtime.CompilerServices;

namespace Peltafen.Core.Render.Terrain;

public static class VariableLengthExtensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void WriteVarShort(this Span<byte> buffer, short value, ref int index)
    {
        // Zigzag maps 0, -1, 1, -2 to 0, 1, 2, 3, keeping small magnitudes short. Example: 300
        // becomes 600, written as 0xD8 then 0x04; -1 becomes 1, one byte. A short needs at most
        // three bytes and an int at most five, and the buffer must have that room.
        var uValue = value >= 0
            ? (uint)value << 1
            : (uint)((-value - 1) << 1) + 1;

        do
        {
            byte b = (byte)(uValue & 0b1111111);
            uValue >>= 7;
            if (uValue > 0)
                b |= 0b10000000;

            buffer[index] = b;
            index++;
        } while (uValue > 0);

    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void WriteVarInt(this Span<byte> buffer, int value, ref int index)
    {
        var uValue = value >= 0
            ? (uint)value << 1
            : (uint)((-value - 1) << 1) + 1;

        do
        {
            byte b = (byte)(uValue & 0b1111111);
            uValue >>= 7;
            if (uValue > 0)
                b |= 0b10000000;

            buffer[index] = b;
            index++;
        } while (uValue > 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static short ReadVarShort(this Span<byte> buffer, ref int index)
    {
        uint value = (uint)(buffer[index] & 0b1111111);
        var shift = 7;
        while ((buffer[index] & 0b10000000) != 0)
        {
            index++;
            value |= (uint)(buffer[index] & 0b1111111) << shift;
            shift += 7;
        }

        index++;
        // Odd values decode as negative: 3 gives -((2 >> 1) + 1) = -2.
        return (value & 1) != 0 ? (short)-((value - 1 >> 1) + 1) : (short)(value >> 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ReadVarInt(this Span<byte> buffer, ref int index)
    {
        uint result = (uint)(buffer[index] & 0b1111111);
        var shift = 7;
        while ((buffer[index] & 0b10000000) != 0)
        {
            index++;
            result |= (uint)(buffer[index] & 0b1111111) << shift;
            shift += 7;
        }

        index++;
        return (result & 1) != 0 ? -(int)((result - 1 >> 1) + 1) : (int)(result >> 1);
    }
}
