/*
 * Serves one region of a Bedrock world from a shared LevelDB. A presence bitmap in the index
 * region decides which chunks inside the region's chunk rectangle exist. A chunk is loaded only
 * when present: an extractor reads its data for the configured dimension, and a flattened chunk is
 * built from it with the world registry.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockWorldRegion : IWorldRegion
{
    public BedrockWorldRegion(RegionPoint location, Db levelDb, BedrockIndexRegion indexRegion, IWorldRegistry registry, int dimension)
    {
        Location = location;
        LevelDb = levelDb;
        IndexRegion = indexRegion;
        Registry = registry;
        Dimension = dimension;
        // The region's chunk rectangle is computed once, and every presence check tests against it
        // first.
        BoundsChunkRect = Location.ToChunkRect(WorldMetrics.Minecraft);
    }

    public RegionPoint Location { get; }
    public ChunkRect BoundsChunkRect { get; }
    public Db LevelDb { get; }
    public BedrockIndexRegion IndexRegion { get; }
    public IWorldRegistry Registry { get; }
    public int Dimension { get; }

    public async Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, ChunkLoaderOptions options, CancellationToken ctsToken)
    {
        if (!HasChunk(chunkPoint))
            return null;

        // A new extractor is made for each call and disposed after loading. The options and
        // cancellation token are not passed to it.
        using var extractor = new BedrockChunkExtractor(LevelDb, Registry.BlockRegistry, Registry.BiomeRegistry, Registry.BiomeNumberMap);
        var data = await extractor.LoadChunkAsync(chunkPoint, Dimension).ConfigureAwait(false);
        return FlattenedWorldChunk.Create(chunkPoint, data, Registry, WorldMetrics.Minecraft, WorldType.Bedrock);
    }

    public Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, CancellationToken ctsToken)
    {
        return GetChunk(chunkPoint, ChunkLoaderOptions.Default, ctsToken);
    }

    public IEnumerable<ChunkPoint> GetChunkPoints()
    {
        return BoundsChunkRect.EnumChunksZx().Where(HasChunk);
    }

    public bool HasChunk(ChunkPoint chunkPoint)
    {
        if (!BoundsChunkRect.Contains(chunkPoint))
            return false;

        var relative = chunkPoint.ToRegionRelative(WorldMetrics.Minecraft);
        // The bitmap is laid out row by row along Z. With 32 chunks per region, relative chunk (3,
        // 2) reads index 2*32+3 = 67.
        return IndexRegion.Chunks[relative.Z * WorldMetrics.Minecraft.ChunksPerRegion + relative.X];
    }

    public bool HasAnyChunk(ChunkRect chunkRect)
    {
        // HasChunk reports chunks of the rectangle that lie outside this region as absent.
        return chunkRect.EnumChunksZx().Any(HasChunk);
    }

    /// <summary>
    /// The Db passed in is not disposed here.
    /// </summary>
    public void Dispose()
    {
    }
}
