/*
 * Reads four-bit items from big-endian 64-bit words, 16 per word, where item 0 is the low nibble
 * of the word's last byte.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class AlignedBigEndianInt64Accessor4Bit : IBitPackedArrayAccessor
    {
        public int GetItem(Span<byte> data, int itemIndex)
        {
            var i = itemIndex ^ 15;
            return ((data[i >> 1]) >> (((i & 1) ^ 1) << 2)) & 15;
        }
    }
}
