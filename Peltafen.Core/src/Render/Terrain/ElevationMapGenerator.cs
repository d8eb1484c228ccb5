/*
 * Fills one column of an ElevationMap from a stream of vertical slices. It skips slices whose
 * block state settings mark them shadeless, then records the first remaining slice's top Y and
 * cave height and widens the map's min/max elevation. It also stores a depth, which for water
 * keeps adding the counts of consecutive water slices below, capped at maxWaterDepth. The
 * constructor resolves the "waterlogged" block property and its string "true" value from the block
 * registry and exposes both as properties.
 */
using System.Text;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Core.Render.Terrain;

public class ElevationMapGenerator
{
    public ElevationMapGenerator(IBlockRegistry blockRegistry, ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider)
    {
        SliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;

        // The value is looked up on the property obtained here, so these two lines must stay in
        // this order.
        WaterLoggedBlockProperty = blockRegistry.GetOrAddBlockProperty(WaterloggedPropertyKey);
        TrueWaterLoggedBlockPropertyValue = WaterLoggedBlockProperty.GetOrAddValue(WaterloggedTrueValueKey, TagType.String, BinaryNbtFormat.NetworkLittleEndian);
    }

    private static readonly byte[] WaterloggedPropertyKey = Encoding.UTF8.GetBytes("waterlogged");
    private static readonly byte[] WaterloggedTrueValueKey = Encoding.UTF8.GetBytes("true");

    public ISliceGeneratorBlockStateSettingsProvider SliceGeneratorBlockStateSettingsProvider { get; }


    /// <summary>
    /// The source must already be positioned on a slice, and blockPoint must lie inside
    /// elevationMap.BlockRect. If every slice is shadeless, the method returns without writing, and
    /// that column keeps its previous values. The source is advanced, so afterwards Current is the
    /// last slice consumed.
    /// </summary>
    public void GenerateElevationMap(BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter sliceBlockSource, ElevationMap elevationMap, short maxWaterDepth)
    {
        while (SliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(sliceBlockSource.Current.BlockState.Value).IsShadeless)
            if (!sliceBlockSource.MoveNext())
                return;


        var slice = sliceBlockSource.Current;
        // Converts the world position to map-local indices: with the rect's top-left at (100,
        // 200), block (103, 205) gives [Z=5, X=3].
        var point = blockPoint - (BlockVector)elevationMap.BlockRect.TopLeft;
        short elevation = slice.TopY;
        elevationMap.Elevations[point.Z, point.X] = elevation;
        elevationMap.CaveMap[point.Z, point.X] = slice.CaveHeight;
        if (elevation > elevationMap.MaxElevation)
            elevationMap.MaxElevation = elevation;
        if (elevation < elevationMap.MinElevation)
            elevationMap.MinElevation = elevation;

        var depth = slice.Depth;
        if (SliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(slice.BlockState.Value).IsWater)
        {
            // Example: maxWaterDepth 16 and a top slice depth of 20 stores 16.
            if (depth >= maxWaterDepth)
            {
                depth = maxWaterDepth;
            }
            else
            {
                // Next is checked before moving, so the loop stops on the last water slice.
                // Example with cap 16: depth 5, then a water slice of count 4 gives 9, then count
                // 10 gives 19, which is clamped to 16 and ends the loop.
                while (sliceBlockSource.Next != null && SliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(sliceBlockSource.Next.BlockState.Value).IsWater)
                {
                    sliceBlockSource.MoveNext();
                    depth += sliceBlockSource.Current.Count;

                    if (depth >= maxWaterDepth)
                    {
                        depth = maxWaterDepth;
                        break;
                    }
                }
            }
        }

        elevationMap.Depths[point.Z, point.X] = depth;
    }

    public BlockPropertyValue TrueWaterLoggedBlockPropertyValue { get; set; }
    public BlockProperty WaterLoggedBlockProperty { get; set; }
}
