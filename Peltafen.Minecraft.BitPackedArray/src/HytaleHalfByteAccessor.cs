/*
 * Reads four-bit items packed two per byte, with the even item in the high nibble and the odd item
 * in the low nibble.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class HytaleHalfByteAccessor : IBitPackedArrayAccessor
    {
        public int GetItem(Span<byte> data, int itemIndex)
        {
            var value = data[itemIndex / 2];
            if((itemIndex & 1) == 0)
            {
                return value >> 4;
            }
            else
            {
                return value & 0xF;
            }
        }
    }
}
