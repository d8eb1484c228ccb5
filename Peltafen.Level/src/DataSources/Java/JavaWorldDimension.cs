/*
 * Describes one Java dimension: its height limits and two region providers. One provider covers
 * the block region folder and the other covers the entities folder. Each wraps the region files it
 * finds in the matching region type, using the shared registry.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.FileFormats.Java;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorldDimension : IJavaWorldDimension
{
    public JavaWorldDimension(JavaWorld world, string regionsPath, string entityRegionsPath, string dimensionId, int? dimensionNumber, IWorldRegistry registry)
    {
        DimensionId = dimensionId;
        DimensionNumber = dimensionNumber;
        Registry = registry;
        // The defaults are a 0..255 height range with sea level at 62 and mountains at 84.
        MinY = 0;
        MaxY = 255;
        SeaY = 62;
        MountainY = 84;

        // Only the overworld of a world whose DataVersion is 2825 or higher gets the -64..319
        // range and a mountain level of 112; every other dimension keeps the defaults.
        if (dimensionId == "minecraft:overworld")
        {
            if (world.Properties.DataVersion >= 2825)
            {
                MinY = -64;
                MountainY = 112;
                MaxY = 319;
            }
        }

        Regions = new JavaWorldRegionProvider<IWorldRegion>(
            world,
            regionsPath,
            registry,
            region => new JavaWorldRegion(region, Registry, world.DefaultBlockStateResolver)
        );

        EntityRegions = new JavaWorldRegionProvider<IWorldEntityRegion>(
            world,
            entityRegionsPath,
            registry,
            region => new JavaWorldEntityRegion(region, Registry)
        );
    }

    public IWorldRegistry Registry { get; }
    public string DimensionId { get; }
    public int? DimensionNumber { get; }
    public int MinY { get;  }
    public int MaxY { get; }
    public int SeaY { get; }
    public int MountainY { get; }
    public IJavaRegionProvider<IWorldRegion> Regions { get; }
    public IJavaRegionProvider<IWorldEntityRegion> EntityRegions { get; }
    IRegionProvider<IWorldRegion> IWorldDimension.Regions => Regions;
    IRegionProvider<IWorldEntityRegion> IWorldDimension.EntityRegions => EntityRegions;
    

    public async ValueTask DisposeAsync()
    {
        // Block regions are disposed before entity regions, one after the other.
        await Regions.DisposeAsync().ConfigureAwait(false);
        await EntityRegions.DisposeAsync().ConfigureAwait(false);
    }
}
