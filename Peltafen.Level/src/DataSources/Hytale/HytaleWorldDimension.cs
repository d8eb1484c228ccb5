/*
 * Describes one Hytale dimension whose regions come from a HytaleWorldRegionProvider, which wraps
 * each region file in a HytaleWorldRegion. CreateAsync is the only way to build a dimension: it
 * constructs one, scans the regions, and disposes it if the scan fails.
 */
using System.Diagnostics.CodeAnalysis;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.DataSources.Hytale;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public class HytaleWorldDimension : IWorldDimension
{
    private HytaleWorldDimension(HytaleWorld world,
        string regionsPath,
        string dimensionId,
        IWorldRegistry registry)
    {
        DimensionId = dimensionId;
        this.Registry = registry;
        // The heights are fixed here rather than read from world data.
        MinY = 0;
        MaxY = 319;
        SeaY = 114;
        MountainY = 160;
        Regions = new HytaleWorldRegionProvider<IWorldRegion>(
            world, 
            regionsPath,
            registry, 
            region => new HytaleWorldRegion(region, this.Registry));
    }

    public IWorldRegistry Registry { get; }
    public IJavaRegionProvider<IWorldRegion> Regions { get; }

    IRegionProvider<IWorldRegion> IWorldDimension.Regions => Regions;
    
    public IJavaRegionProvider<IWorldEntityRegion> EntityRegions { get; }
    
    IRegionProvider<IWorldEntityRegion> IWorldDimension.EntityRegions => EntityRegions;
    
    public string DimensionId { get; }
    public int? DimensionNumber { get; }
    public int MinY { get; }
    public int MaxY { get; }
    public int SeaY { get; }
    public int MountainY { get; }

    /// <summary>
    /// Only the region provider is disposed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Regions.DisposeAsync().ConfigureAwait(false);
    }

    public static async Task<IWorldDimension> CreateAsync(
        HytaleWorld hytaleWorld,
        string regionsPath,
        string dimensionId,
        IWorldRegistry registry,
        IProgressHandler progressHandler,
        CancellationToken ctsToken)
    {
        var hytaleWorldDimension = new HytaleWorldDimension(hytaleWorld, regionsPath, dimensionId, registry);
        try
        {
            // The scan of the regions folder must finish before the dimension is handed to
            // callers.
            await hytaleWorldDimension.Regions.RefreshAsync(ctsToken, progressHandler).ConfigureAwait(false);
        }
        catch
        {
            // Properly dispose in case of exception.
            await hytaleWorldDimension.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return hytaleWorldDimension;
    }
}
