/*
 * Reads fixed-width values packed back to back across 64-bit words, where a value may span two
 * words: its low bits sit at the top of one word and the rest at the bottom of the next. One
 * overload reads a long array, and the other reads a byte span holding big-endian longs.
 */
using System;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.Misc;

public static class BitPackedArrayAccessor
{
	public static int GetItem(long[] array,
	                          int    bitsPerValue,
	                          int    itemIndex)
	{
		// With 5 bits, item 12 starts at bit 60. Its low 4 bits come from the top of long 0 and
		// its last bit from the bottom of long 1, giving ((long1 & 1) << 4) | ((long0 >> 60) &
		// 0xF).
		int itemBitOffset            = bitsPerValue * itemIndex;
		int valueArrayIndex          = itemBitOffset >> 6;
		int itemBitOffsetInLong      = itemBitOffset - (valueArrayIndex << 6);
		int numberOfBitsInFirstLong  = Math.Min(64 - itemBitOffsetInLong, bitsPerValue);
		var value                    = array[valueArrayIndex] >> itemBitOffsetInLong;
		// Masking also drops the sign bits that the arithmetic right shift copies in when the
		// word's top bit is set.
		long mask                    = (1L << numberOfBitsInFirstLong) - 1;
		value &= mask;

		if (numberOfBitsInFirstLong >= bitsPerValue)
			return (int)value;

		int numberOfBitsInSecondLong = bitsPerValue - numberOfBitsInFirstLong;
		mask  =  (1L << numberOfBitsInSecondLong) - 1;
		value = ((array[valueArrayIndex + 1] & mask) << numberOfBitsInFirstLong) | value;
		return (int)value;
	}

	public static int GetItem(Span<byte> array,
	                          int        bitsPerValue,
	                          int        itemIndex)
	{
		int itemBitOffset            = bitsPerValue * itemIndex;
		int valueArrayIndex          = itemBitOffset >> 6;
		int itemBitOffsetInLong      = itemBitOffset - (valueArrayIndex << 6);
		int numberOfBitsInFirstLong  = Math.Min(64 - itemBitOffsetInLong, bitsPerValue);
		var value                    = BinaryPrimitives.ReadInt64BigEndian(array[(valueArrayIndex << 3)..]) >> itemBitOffsetInLong;
		long mask                    = (1L << numberOfBitsInFirstLong) - 1;
		value = value & mask;

		if (numberOfBitsInFirstLong >= bitsPerValue)
			return (int)value;

		int numberOfBitsInSecondLong = bitsPerValue - numberOfBitsInFirstLong;
		mask  = (1L << numberOfBitsInSecondLong) - 1;
		value = ((BinaryPrimitives.ReadInt64BigEndian(array[((valueArrayIndex + 1) << 3)..]) & mask) << numberOfBitsInFirstLong) | value;
		return (int)value;
	}
}
