/*
 * Packs per-neighbour fullness flags into a ulong at bit 16·(relX+1) + 4·(relZ+1) + (relY+1), so
 * (0,0,0) is bit 21 and (-1,-1,-1) is bit 0.
 */
using System.Runtime.CompilerServices;

namespace Peltafen.Core.BlockModelRender;

public static class NeighborMap
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsFull(ulong neighborMap, int relX, int relY, int relZ)
    {
        var bitIndex = ((((relX + 1) << 2) + relZ + 1) << 2) + relY + 1;
        return ((long)neighborMap & 1L << bitIndex) != 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong Set(ulong neighborMap, int relX, int relY, int relZ)
    {
        var bitIndex = ((((relX + 1) << 2) + relZ + 1) << 2) + relY + 1;
        return neighborMap | 1UL << bitIndex;
    }
}
