/*
 * Common contract for all readers: return the item at an index from the packed bytes in data.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray
{
    public interface IBitPackedArrayAccessor
    {
        int GetItem(Span<byte> data, int itemIndex);
    }
}
