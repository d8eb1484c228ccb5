/*
 * Packs a 4x4x4 block neighbourhood with offsets from -1 to 2 into the 64 bits of a ulong, one bit
 * per cell.
 */
using System.Runtime.CompilerServices;

namespace Peltafen.Core.Isometric;

public static class NeighborMap
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsFull(ulong neighborMap, int relativeX, int relativeY, int relativeZ)
    {
        // + binds tighter than <<, so the index is ((x + 1) * 4 + (z + 1)) * 4 + (y + 1). Example:
        // the offset (0, 0, 0) maps to bit 21, and (1, 1, -1) maps to bit 34.
        var bitIndex = (((relativeX + 1) << 2) + (relativeZ + 1) << 2) + relativeY + 1;
        return (neighborMap & (1ul << bitIndex)) != 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong Set(ulong neighborMap, int relativeX, int relativeY, int relativeZ)
    {
        // Uses the same bit layout as IsFull, so a cell marked here reads back as full.
        var bitIndex = (((relativeX + 1) << 2) + (relativeZ + 1) << 2) + relativeY + 1;
        return neighborMap | (1ul << bitIndex);
    }
}
