/*
 * Serves chunkmap tiles for a world dimension. For each requested tile it opens the region holding
 * the tile's top-left block, builds a bit mask of which chunks exist through ChunkmapGenerator,
 * then releases the region.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Tiles.Chunkmap;

/// <summary>
/// A tile source that gets chunkmaps as tiles
/// </summary>
public class ChunkmapTileSource(IWorldDimension regions, int tileSize, WorldMetrics worldMetrics) : IHaveTiles<ChunkmapTile>
{
    private readonly WorldMetrics _worldMetrics = worldMetrics;
    public IWorldDimension Regions { get; } = regions;

    /// <summary>
    /// Region bounds are turned into block coordinates and then into tile coordinates for this tile
    /// size.
    /// </summary>
    public IntRect BoundsTileRect => Regions.Regions.BoundsRegionRect.ToBlockRect(_worldMetrics).ToTileRect(TileSize);
    public int TileSize { get; } = tileSize;

    public async Task<ChunkmapTile?> GetTileAsync(IntPoint tilePoint, CancellationToken ctsToken)
    {
        // find the region that holds the top left block of this tile
        var regionPoint = tilePoint.ToBlockRect(TileSize).ToRegionRect(_worldMetrics).TopLeft;

        // The region is disposed when the method returns, after the chunkmap has been built from
        // it. The finished tile keeps only the bit mask.
        using var dataSource = await Regions.Regions.GetRegion(regionPoint, ctsToken).ConfigureAwait(false);

        if (dataSource is null)
            return null; // outside world

        var tile = ChunkmapGenerator.GenerateChunkmapTile(dataSource, tilePoint, TileSize, _worldMetrics, ctsToken);

        return tile;
    }

    public bool HasTile(IntPoint tilePoint)
    {
        throw new NotImplementedException();
    }

    public bool HasTiles(IntRect tileRect)
    {
        throw new NotImplementedException();
    }
}
