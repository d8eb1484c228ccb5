/*
 * Bundles the per-area state for terrain shading: an elevation map sized to the block rectangle
 * and a generator that fills it.
 */
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Render.Terrain;

public class TerrainShaderState : IDisposable
{
    public TerrainShaderState(BlockRect blockRect, IBlockRegistry blockRegistry, ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider)
    {
        BlockRect = blockRect;
        // The map is created once here and written by every GenerateElevationMap call.
        ElevationMap = new ElevationMap(blockRect);
        ElevationMapGenerator = new ElevationMapGenerator(blockRegistry, sliceGeneratorBlockStateSettingsProvider);
    }

    public BlockRect BlockRect { get; }
    
    public ElevationMap ElevationMap { get; }
    public ElevationMapGenerator ElevationMapGenerator { get; }

    public void GenerateElevationMap(BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter sliceBlock, short maxWaterDepth)
    {
        ElevationMapGenerator.GenerateElevationMap(blockPoint, sliceBlock, ElevationMap, maxWaterDepth);
    }

    /// <summary>
    /// Only the elevation map is disposed; the generator is left as is.
    /// </summary>
    public void Dispose()
    {
        ElevationMap.Dispose();
    }
}
