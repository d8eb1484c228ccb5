/*
 * Reads items stored one per byte and returns the byte's value, from 0 to 255.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class HytaleByteAccessor : IBitPackedArrayAccessor
    {
        public int GetItem(Span<byte> data, int itemIndex)
        {
            return data[itemIndex];
        }
    }
}
