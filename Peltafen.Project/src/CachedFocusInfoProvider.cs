/*
 * Serves regions, chunks and generated slice tiles through three bounded caches, each load built
 * on the level below. A slice load fetches its chunk through the chunk cache, and a chunk load
 * fetches its region through the region cache, so a hit at any level skips the work beneath it.
 * Loaded values are wrapped in reference-counted handles, and each loader releases the handle it
 * borrowed from the lower cache once it is done with it. GetCachedY reads only slices already
 * cached and never starts a load.
 */
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Allocation;
using Peltafen.Common;
using Peltafen.Core;
using Peltafen.Core.BlockModelRender.ImageSource;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Project;

/// <summary>
/// Provides cached access to region, chunk and slice data for focus operations.
/// </summary>
public class CachedFocusInfoProvider : IFocusInfoProvider, IDisposable
{
    private readonly WorkspaceMap _workspaceMap;

    private readonly AsyncSingletonRefCache<RegionPoint, IWorldRegion> _regionCache = new() { Limit = 4 };
    private readonly AsyncSingletonRefCache<ChunkPoint, IWorldChunk> _chunkCache = new() { Limit = 9 };
    private readonly AsyncSingletonRefCache<ChunkPoint, SliceTileHolder> _sliceCache = new() { Limit = 9 };

    /// <summary>
    /// Initializes a new instance of <see cref="CachedFocusInfoProvider"/>.
    /// </summary>
    /// <param name="workspaceMap">The workspace map context.</param>
    public CachedFocusInfoProvider(WorkspaceMap workspaceMap)
    {
        _workspaceMap = workspaceMap;
    }

    /// <inheritdoc />
    public Task<IRef<IWorldRegion>?> GetRegionAsync(RegionPoint regionPoint, CancellationToken cancellationToken)
    {
        // On a miss the cache runs LoadRegionAsync for this point; callers must dispose the
        // returned handle.
        return _regionCache.GetOrLoadAsync(regionPoint, LoadRegionAsync, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IRef<IWorldChunk>?> GetChunkAsync(ChunkPoint chunkPoint, CancellationToken cancellationToken)
    {
        return _chunkCache.GetOrLoadAsync(chunkPoint, LoadChunkAsync, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IRef<SliceTileHolder>?> GetChunkSliceAsync(ChunkPoint chunkPoint, CancellationToken cancellationToken)
    {
        // LoadChunkSliceAsync is also public, and calling it directly skips this slice cache while
        // still going through the chunk cache.
        return _sliceCache.GetOrLoadAsync(chunkPoint, LoadChunkSliceAsync, cancellationToken);
    }

    /// <summary>
    /// Returns the synchronously cached top Y for the given block, or <c>null</c>.
    /// </summary>
    /// <param name="blockPoint">The block position to query.</param>
    /// <returns>The top Y coordinate if the slice is cached; otherwise <c>null</c>.</returns>
    public int? GetCachedY(BlockPoint blockPoint)
    {
        // TryGetSync does not load, so an uncached slice gives null; the using statement releases
        // the borrowed handle after the single read.
        using var sliceRef = _sliceCache.TryGetSync(blockPoint.ToChunkPoint(_workspaceMap.World.WorldMetrics));
        // The result is also null when the slice itself has no top Y for this block.
        return sliceRef?.Item.SliceTile.GetTopY(blockPoint) is { } y ? y : null;
    }

    private async Task<IRef<IWorldRegion>?> LoadRegionAsync(RegionPoint regionPoint, CancellationToken cancellationToken)
    {
        var worldRegion = await _workspaceMap.WorkspaceDimension.WorldDimension.Regions.GetRegion(regionPoint, cancellationToken).ConfigureAwait(false);
        return RefCountable.Create(worldRegion);
    }

    private async Task<IRef<IWorldChunk>?> LoadChunkAsync(ChunkPoint chunkPoint, CancellationToken cancellationToken)
    {
        // The region handle lives only until this method returns; the caller gets a new handle for
        // the chunk alone.
        using var regionRef = await GetRegionAsync(chunkPoint.ToRegionPoint(_workspaceMap.World.WorldMetrics), cancellationToken).ConfigureAwait(false);
        if (regionRef == null)
            return null;

        var worldChunk = await regionRef.Value.Item.GetChunk(chunkPoint, cancellationToken).ConfigureAwait(false);
        return RefCountable.Create(worldChunk);
    }

    /// <summary>
    /// Loads and generates a slice tile for the specified chunk.
    /// </summary>
    /// <param name="chunkPoint">The chunk position to generate the slice for.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A reference counted <see cref="SliceTileHolder"/> or <c>null</c> if the chunk could not be loaded.</returns>
    public async Task<IRef<SliceTileHolder>?> LoadChunkSliceAsync(ChunkPoint chunkPoint, CancellationToken cancellationToken)
    {
        using var chunkRef = await GetChunkAsync(chunkPoint, cancellationToken).ConfigureAwait(false);
        if (chunkRef == null)
            return null;
        var worldChunk = chunkRef.Value.Item;

        // An unset setting falls back to the renderer default. When the check is on, a chunk whose
        // InhabitedTime is null or 0 yields no slice; any value of 1 or more passes.
        if (_workspaceMap.Settings.RendererSettings.InhabitedChunksOnly ?? TerrainRendererOptions.Default.InhabitedChunksOnly)
        {
            if (worldChunk.InhabitedTime.GetValueOrDefault() < 1L)
                return null;
        }

        // Collects the chunk's distinct block state ids into a pooled buffer that is returned when
        // disposed.
        using var writer = new ArrayPoolBufferWriter<int>();
        worldChunk.GetDistinctBlockStates(writer);

        // Entry i holds the block index for state i in writer, so the two lists line up one to
        // one.
        using var blockStatesChunk = Allocator<int>.Shared.Allocate(writer.WrittenCount);
        for (var i = 0; i < writer.WrittenCount; i++)
        {
            blockStatesChunk.Memory.Span[i] = _workspaceMap.World.Registry.BlockRegistry.GetBlockIndexFromState(writer.WrittenSpan[i]);
        }

        // Tag data is generated for block indices here but for raw state ids in the next two
        // calls. The slice settings provider is passed to SliceGenerator below, so its entries for
        // these states are generated first.
        await _workspaceMap.LevelEngine.BlockTagAssociations.EnsureGenerated(blockStatesChunk.Memory).ConfigureAwait(false);
        await _workspaceMap.LevelEngine.BlockStateTagNameAssociations.EnsureGenerated(writer.WrittenMemory).ConfigureAwait(false);
        await _workspaceMap.SliceGeneratorBlockStateSettingsProvider.EnsureGenerated(writer.WrittenMemory).ConfigureAwait(false);

        // Converts the raw chunk into a terrain db chunk using the world's registries, metrics and
        // type; the slicer works from this chunk rather than from the world chunk.
        var dbTile = new TerrainDbGenerator(
            _workspaceMap.World.Registry.BlockRegistry,
            _workspaceMap.World.Registry.BiomeRegistry,
            _workspaceMap.World.WorldMetrics,
            _workspaceMap.World.Type).GenerateDbChunk(worldChunk);

        var sliceTile = new SliceGenerator(
            _workspaceMap.World.Registry.BlockRegistry,
            _workspaceMap.Settings.SlicerSettings.ToSliceGeneratorOptions(_workspaceMap.Settings.BlockFilterSettings.IsEnabled),
            _workspaceMap.SliceGeneratorBlockStateSettingsProvider,
            _workspaceMap.World.WorldMetrics).GenerateSlice(dbTile);

        // The chunk handle borrowed above is released when this method returns, leaving the
        // holder's new handle as the only one passed back.
        return RefCountable.Create(new SliceTileHolder
        {
            SliceTile = sliceTile,
        });
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _regionCache.Dispose();
        _chunkCache.Dispose();
    }
}
