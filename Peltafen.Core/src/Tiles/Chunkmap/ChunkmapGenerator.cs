using System.Threading;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Tiles.Chunkmap;

/// <summary>
/// Generates chunkmaps for tiles
/// </summary>
public static class ChunkmapGenerator
{
    /// <summary>
    /// Generate a chunkmap given a data source, a tile point and a tile size
    /// </summary>
    public static ChunkmapTile GenerateChunkmapTile(IWorldRegion dataSource, Peltafen.Geometry.IntPoint tilePoint, int tileSize, Peltafen.Geometry.WorldMetrics worldMetrics, CancellationToken ctsToken)
    {
        var tileRect = tilePoint.ToBlockRect(tileSize).ToChunkRect(worldMetrics);
        // One bit per chunk in row-major order at index z * width + x. With width 16, chunk (3, 2)
        // maps to bit 35.
        var chunksPresent = new System.Collections.BitArray(tileRect.Width * tileRect.Height);
        // foreach chunk in the tile
        foreach (var chunkPoint in tileRect.EnumChunksZx())
        {
            // its position relative to the tile
            var tileChunkPoint = chunkPoint.ToTileRelative(tileSize, worldMetrics);
            // record it in the chunks present array
            chunksPresent[tileChunkPoint.Z * tileRect.Width + tileChunkPoint.X] = dataSource.HasChunk(chunkPoint);
        }
        // HasChunk reads the bits back with the same layout.
        return new ChunkmapTile(tilePoint, tileSize, chunksPresent, worldMetrics);
    }
}
