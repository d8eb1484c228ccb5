/*
 * Reads one-bit items from big-endian 64-bit words, where item 0 is each word's lowest bit.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray;

public class AlignedBigEndianInt64Accessor1Bit : IBitPackedArrayAccessor
{
    public int GetItem(Span<byte> data, int itemIndex)
    {
        itemIndex = itemIndex ^ 63;

        return (data[itemIndex >> 3] >> ((itemIndex & 7) ^ 7)) & 1;
    }
}
