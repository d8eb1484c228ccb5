/*
 * A tile that also knows its block rectangle and the chunk rectangle covering it, both computed
 * once in the constructor. GetArrayIndex maps a block inside the tile to a row-major index into
 * per-tile arrays.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles;

public class BlockTileBase : TileBase
{
    protected readonly WorldMetrics WorldMetrics;

    public BlockTileBase(IntPoint tileLocation, int tileSize, WorldMetrics worldMetrics) : base(tileLocation, tileSize)
    {
        var blockRect = tileLocation.ToBlockRect(tileSize);

        WorldMetrics = worldMetrics;
        BlockRect = blockRect;
        ChunkRect = blockRect.ToChunkRect(worldMetrics);
    }

    public BlockRect BlockRect { get; }
    public ChunkRect ChunkRect { get; }

    /// <summary>
    /// Throws ArgumentException for a point outside BlockRect. Z selects the row and X the column:
    /// with a width of 512, relative (X 3, Z 2) gives 2 * 512 + 3 = 1027.
    /// </summary>
    public int GetArrayIndex(BlockPoint blockPoint)
    {
        if (BlockRect.Contains(blockPoint) == false)
        {
            throw new ArgumentException();
        }

        var relative = blockPoint.ToTileRelative(TileSize);
        var index = relative.Z * BlockRect.Width + relative.X;
        return index;
    }
}
