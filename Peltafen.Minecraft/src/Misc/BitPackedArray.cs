/*
 * Pairs a long array with a value width so the array can be enumerated as ints through
 * BitPackedArrayEnumerator, starting at item 0.
 */
using System.Collections;
using System.Collections.Generic;

namespace Peltafen.Minecraft.Misc;

public class BitPackedArray : IEnumerable<int>
{
	public BitPackedArray(long[] array,
	                      int    bitsPerValue)
	{
		Array        = array;
		BitsPerValue = bitsPerValue;
	}

	public long[] Array { get; }

	public int BitsPerValue { get; }

	public IEnumerator<int> GetEnumerator() => new BitPackedArrayEnumerator(Array, BitsPerValue, 0);

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
