/*
 * Reads items of any width from big-endian 64-bit words where an item may span two words: its low
 * bits come from the top of one word and the rest from the low bits of the next word.
 */
using System;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.BitPackedArray
{
    public static class BasicUnalignedBigEndianInt64Accessor
    {
        public static int GetItem(Span<byte> data, int itemIndex, int bitsPerValue)
        {
            var i = itemIndex * bitsPerValue;
            var j = i >> 6;
            var k = i - (j << 6);
            var l = Math.Min(64 - k, bitsPerValue);
            var data1 = BinaryPrimitives.ReadInt64BigEndian(data.Slice(j << 3)) >> k;
            var mask1 = (1L << l) - 1L;
            var value = data1 & mask1;
            // At 5 bits, item 12 starts at bit 60 of word 0, so l is 4 and the remaining bit comes
            // from word 1.
            if (l < bitsPerValue)
            {
                var m = bitsPerValue - l;
                var mask2 = (1L << m) - 1L;
                value = (((BinaryPrimitives.ReadInt64BigEndian(data.Slice((j + 1) << 3)) & mask2) << l) | value);
            }
            return (int)value;
        }
    }
}
