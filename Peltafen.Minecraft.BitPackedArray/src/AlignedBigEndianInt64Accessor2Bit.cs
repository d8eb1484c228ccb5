/*
 * Reads two-bit items from big-endian 64-bit words, 32 per word, with item 0 in each word's lowest
 * bits.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray;
public class AlignedBigEndianInt64Accessor2Bit : IBitPackedArrayAccessor
{
    public int GetItem(Span<byte> data, int itemIndex)
    {
        itemIndex = itemIndex ^ 31;

        return ((data[itemIndex >> 2]) >> (((itemIndex & 3) ^ 3) << 1)) & 3;
    }
}
