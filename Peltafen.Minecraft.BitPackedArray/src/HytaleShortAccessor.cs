/*
 * Reads unsigned 16-bit items stored as big-endian byte pairs, with item n at bytes 2n and 2n+1.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class HytaleShortAccessor : IBitPackedArrayAccessor
    {
        public int GetItem(Span<byte> data, int itemIndex)
        {
            return (data[itemIndex*2] << 8) + data[itemIndex * 2 + 1];
        }
    }
}
