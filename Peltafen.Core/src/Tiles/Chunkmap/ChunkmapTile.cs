using System.Collections;
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles.Chunkmap;

/// <summary>
/// Chunkmap tile where the tile is a two dimensional binary mask of chunks present/not present
/// </summary>
public class ChunkmapTile(IntPoint tileLocation, int tileSize, BitArray chunksPresent, WorldMetrics worldMetrics) : BlockTileBase(tileLocation, tileSize, worldMetrics)
{
    public BitArray ChunksPresent { get; } = chunksPresent;

    public bool HasChunk(ChunkPoint chunkLocation)
    {
        var tileChunk = chunkLocation.ToTileRelative(TileSize, WorldMetrics);
        // This must use the same z * width + x layout that ChunkmapGenerator writes, so change
        // both together.
        return ChunksPresent[tileChunk.Z * ChunkRect.Width + tileChunk.X];
    }
}
