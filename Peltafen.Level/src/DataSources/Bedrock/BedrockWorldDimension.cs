/*
 * Describes one dimension of a Bedrock world by its vertical bounds and two region providers, one
 * for block regions and one for entity regions, both looked up in this dimension's index and read
 * from the shared LevelDB store.
 */
using Peltafen.Allocation;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using LevelDb = Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Geometry;

namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockWorldDimension : IWorldDimension
{
    public BedrockWorldDimension(BedrockWorld world, string dimensionId, BedrockDimensionIndex index, IWorldRegistry registry, LevelDb.Db levelDb)
    {
        DimensionId = dimensionId;
        DimensionNumber = Dimensions.IdToBedrockNumber(dimensionId);
        Index = index;
        Registry = registry;
        LevelDb = levelDb;
        MinY = 0;
        SeaY = 62;
        MountainY = 84;
        MaxY = 255;
        // Defaults are 0..255; only the overworld gets -64..319 when its minimum compatible client
        // version is 1.18 or later. For example, [1, 18] or [2, 0] gives the taller range, [1, 17]
        // keeps the defaults, and so does a null array or one with fewer than two parts.
        var clientVersionArray = ((IBedrockWorldProperties)world.Properties).MinimumCompatibleClientVersionArray;
        if (dimensionId == "minecraft:overworld" &&
            clientVersionArray != null &&
            clientVersionArray.Length >= 2)
        {
            if (clientVersionArray[0] > 1 ||
                (clientVersionArray[0] == 1 && clientVersionArray[1] >= 18))
            {
                this.MinY = -64;
                this.SeaY = 62;
                this.MountainY = 112;
                this.MaxY = 319;
            }
        }
        // Both factories return null for a region absent from the index, and each hands its region
        // the numeric dimension used to build LevelDB keys.
        Regions = new BedrockWorldRegionProvider<IWorldRegion>(index, regionPoint =>
        {
            if (Index.Regions.TryGetValue(regionPoint, out var chunkIndexRegion) == false)
            {
                return null;
            }

            return new BedrockWorldRegion(regionPoint, levelDb, chunkIndexRegion, Registry, Dimensions.IdToBedrockNumber(DimensionId));
        });
        EntityRegions = new BedrockWorldRegionProvider<IWorldEntityRegion>(index, regionPoint =>
        {
            if (Index.Regions.TryGetValue(regionPoint, out var entityIndexRegion) == false)
            {
                return null;
            }

            return new BedrockWorldEntityRegion(regionPoint, levelDb, entityIndexRegion, Registry, Dimensions.IdToBedrockNumber(DimensionId));

        });
    }

    public IWorldRegistry Registry { get; }

    public LevelDb.Db LevelDb { get; }

    public BedrockDimensionIndex Index { get; }

    public string DimensionId { get; }

    public int? DimensionNumber { get; }

    public int MinY { get; }
    public int MaxY { get; }
    public int SeaY { get; }
    public int MountainY { get; }

    public async ValueTask DisposeAsync()
    {
        // Disposes the store passed to the constructor, which GetDimensionAsync passes in as the
        // world's own instance.
        await LevelDb.DisposeAsync().ConfigureAwait(false);
    }

    public IRegionProvider<IWorldRegion> Regions { get; }
    public IRegionProvider<IWorldEntityRegion> EntityRegions { get; }
}
