/*
 * Reads fixed-width unsigned values from packed words in which a value never crosses a word
 * boundary: each 64-bit word holds floor(64 / bitsPerValue) values, filled from the low bits up,
 * and any leftover high bits stay unused. The static methods take the width on each call.
 * Instances cache the values per long and the mask for one width, and the static table holds one
 * instance per width.
 */
#pragma warning disable 675

using System;

namespace Peltafen.Minecraft.Misc;

public class AlignedBitPackedArrayAccessor
{
	public static AlignedBitPackedArrayAccessor[] Accessors;

	private readonly int _valuesPerLong;

	private readonly long _mask;

	private readonly int _bitsPerValue;

	static AlignedBitPackedArrayAccessor()
	{
		// Indices 1 to 31 are filled. Index 0 stays null, because a width of 0 would divide by
		// zero in the constructor.
		Accessors = new AlignedBitPackedArrayAccessor[32];
		for (int i = 1; i < Accessors.Length; i++)
			Accessors[i] = new AlignedBitPackedArrayAccessor(i);
	}

	public AlignedBitPackedArrayAccessor(int bitsPerValue)
	{
		_bitsPerValue = bitsPerValue;
		_valuesPerLong = 64 / bitsPerValue;
		_mask = (1L << bitsPerValue) - 1;
	}

	public static int GetBigEndianInt64ArrayItem(Span<byte> data,
	                                             int        bitsPerValue,
	                                             int        itemIndex)
	{
		int valuesPerLong    = 64 / bitsPerValue;
		int arrayIndex       = itemIndex / valuesPerLong;
		// With 5 bits, 12 values fit per long, so item 13 lies in long 1 at bit 5 and is read from
		// bytes 8 to 15. The top 4 bits of each long are padding.
		int bitIndex         = (itemIndex % valuesPerLong) * bitsPerValue;
		var part             = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(data[(arrayIndex * 8)..]) >> bitIndex;
		long mask            = (1L << bitsPerValue) - 1;
		return (int)(part & mask);
	}

	public static int GetInt32ArrayLength(int count,
	                                      int bitsPerValue)
	{
		int itemsPerInt = 32 / bitsPerValue;
		int length      = count / itemsPerInt;
		if (count % itemsPerInt != 0)
			length++;
		return length;
	}

	public static int GetLittleEndianInt32Item(Span<byte> data,
	                                           int        bitsPerValue,
	                                           int        itemIndex)
	{
		int itemsPerInt = 32 / bitsPerValue;
		int arrayIndex  = itemIndex / itemsPerInt;
		int bitIndex    = itemIndex % itemsPerInt * bitsPerValue;
		int part        = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[(arrayIndex * 4)..]) >> bitIndex;
		int mask        = (1 << bitsPerValue) - 1;
		return part & mask;
	}

	public int GetBigEndianInt64ArrayItem(Span<byte> data,
	                                      int        itemIndex)
	{
		int arrayIndex = itemIndex / _valuesPerLong;
		int bitIndex   = itemIndex % _valuesPerLong * _bitsPerValue;
		var part       = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(data[(arrayIndex * 8)..]) >> bitIndex;
		return (int)(part & _mask);
	}
}
