/*
 * Renders one block rectangle of terrain into the caller's pixel buffer as a chunk-processor
 * request. Prepare builds the render state, the shading state (elevation map) and, in highlight
 * mode, the highlight state; CreateShadowmapRequests, when shadows are on, shares 256-block
 * shadowmap tile requests through a caller-owned dictionary. PreprocessChunkAsync makes sure
 * lookup tables exist for each chunk's blocks, then ProcessChunk walks every block that is needed
 * for rendering, shading or highlighting. DoneAsync waits for the shadow maps, applies shading and
 * highlight adjustments, disposes the per-render states and reports the result through
 * RenderRequest.Finish. Dispose drops the remaining shadowmap references, the cancellation
 * registration and the shadow caster.
 */
using Serilog;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Collections.Concurrent;
using Peltafen.Common;
using Peltafen.Core.BlockModelRender;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.Highlight;
using Peltafen.Core.Tags;
using Peltafen.Core.Textures;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Processing;

/// <summary>
/// Primary-constructor parameters are exposed as read-only properties; the mutable state lives in
/// the fields below and is filled in by Prepare and CreateShadowmapRequests.
/// </summary>
public class TerrainRendererChunkProcessorRequest<TPixel>(
    TerrainRenderRequest<TPixel> renderRequest,
    IBlockRegistry blockRegistry,
    ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
    SliceGeneratorOptions sliceGeneratorOptions,
    ITerrainRendererBlockStyleProvider styleProvider,
    TerrainRendererOptions rendererOptions,
    IBlockImageProvider modelRenderProvider,
    ITerrainRendererBiomeTintsProvider biomeTintsProvider,
    ITerrainRendererBiomeColorProvider biomeColorProvider,
    IHighlightSettings highlightSettings,
    IHighlightService<TPixel> highlightService,
    BlockTagAssociations blockTagAssociations,
    BlockStateTagNameAssociations blockStateTagNameAssociations,
    IRef<ShadowCaster>? shadowCaster,
    WorldMetrics worldMetrics,
    WorldType worldType,
    IBlockModelShadowMapSource blockModelShadowMapSource)
    : IChunkProcessorRequest
    where TPixel : unmanaged, IPixel<TPixel>
{
    /// <summary>
    /// Created in Prepare, so Prepare must run before PreprocessChunkAsync and ProcessChunk, which
    /// dereference these with the null-forgiving operator.
    /// </summary>
    private TerrainRendererState<TPixel>? _renderState;
    private TerrainShaderState? _shaderState;
    private TerrainHighlightState<TPixel>? _highlightState;

    /// <summary>
    /// An int rather than a bool so Interlocked can set it; once DoneAsync sets it to 1,
    /// ProcessChunk throws.
    /// </summary>
    private int _isFinished;
    /// <summary>
    /// Set by ChunkLoadError for any chunk and turned into IsCompletedSuccessfully = false in
    /// DoneAsync.
    /// </summary>
    private bool _isFaulted;
    /// <summary>
    /// Indexed by tile offset from _shadowmapTileRect.TopLeft; each entry is this request's own
    /// clone with a consumer registered. The field is atomically swapped to null by whichever path
    /// releases it first.
    /// </summary>
    private IRef<IChunkProcessorRequest>[,]? _shadowmapRequests;
    private IntRect _shadowmapTileRect;

    /// <summary>
    /// Set in PreprocessChunkAsync only when the highlight state reports interest in a chunk's
    /// blocks; until then it keeps its earlier value.
    /// </summary>
    private BlockRect _highlightInputRect;

    /// <summary>
    /// Only assigned when CreateShadowmapRequests runs; disposed in Dispose.
    /// </summary>
    private CancellationTokenRegistration _cancellationRegistration;

    /// <summary>
    /// Runs on cancellation so the shared shadowmap requests lose this consumer right away instead
    /// of waiting for Dispose.
    /// </summary>
    private void OnCancel()
    {
        ReleaseShadowmapRequests();
    }

    private void ReleaseShadowmapRequests()
    {
        // The comparand is the value just read, so of two racing callers only one gets the array
        // back; the other sees the field already null and gets null, which prevents a double
        // release.
        var shadowmapRequests = Interlocked.CompareExchange(ref _shadowmapRequests, null, _shadowmapRequests);
        if (shadowmapRequests != null)
        {
            foreach (var r in shadowmapRequests)
            {
                ReleaseShadowmapRequest(r);
            }
        }
    }

    /// <summary>
    /// Undoes the AddConsumer and Clone done in CreateShadowmapRequests: the consumer count goes
    /// down first, then this request's reference is dropped.
    /// </summary>
    private static void ReleaseShadowmapRequest(IRef<IChunkProcessorRequest> r)
    {
        ((IHaveConsumers)r.Item).RemoveConsumer();
        r.Dispose();
    }

    public ITerrainRendererBiomeColorProvider BiomeColorProvider { get; } = biomeColorProvider;
    public IHighlightService<TPixel> HighlightService { get; } = highlightService;
    public TerrainRenderRequest<TPixel> RenderRequest { get; } = renderRequest;
    public TerrainRendererOptions RendererOptions { get; } = rendererOptions;
    public ITerrainRendererBlockStyleProvider StyleProvider { get; } = styleProvider;
    public ITerrainRendererBiomeTintsProvider BiomeTintsProvider { get; } = biomeTintsProvider;
    public IBlockImageProvider ModelRenderProvider { get; } = modelRenderProvider;
    public BlockStateTagNameAssociations BlockStateTagNameAssociations { get; } = blockStateTagNameAssociations;
    public BlockTagAssociations BlockTagAssociations { get; } = blockTagAssociations;
    public IBlockModelShadowMapSource BlockModelShadowMapSource { get; } = blockModelShadowMapSource;

    public IBlockRegistry BlockRegistry { get; } = blockRegistry;

    public ISliceGeneratorBlockStateSettingsProvider SliceGeneratorBlockStateSettingsProvider { get; } = sliceGeneratorBlockStateSettingsProvider;
    public SliceGeneratorOptions SliceGeneratorOptions { get; } = sliceGeneratorOptions;

    public IHighlightSettings HighlightSettings { get; } = highlightSettings;

    private readonly IRef<ShadowCaster>? _shadowCaster = shadowCaster;

    public CancellationToken CtsToken => RenderRequest.CtsToken;

    /// <summary>
    /// Computed once at construction from the constructor parameters, before any state exists.
    /// </summary>
    public ChunkRect ChunkRect { get; } =
        CalculateChunkRect(renderRequest, rendererOptions, highlightService, worldMetrics);

    /// <summary>
    /// Counts live instances; decremented in Dispose.
    /// </summary>
    private readonly long _instanceNumber =
        Interlocked.Increment(ref TerrainRendererChunkProcessorRequest.InstanceCount);

    /// <summary>
    /// Unions the chunks under the block rect, under the rect grown by one block (the neighbours
    /// the shading state needs, matching its Inflate(1) rect in Prepare), and, in highlight mode,
    /// under the highlight data-source rect. For example, if chunks are 16 blocks wide and the
    /// block rect starts at x = 0, the inflated rect starts at x = -1, which pulls in chunk column
    /// -1.
    /// </summary>
    private static ChunkRect CalculateChunkRect(
        TerrainRenderRequest<TPixel> renderRequest,
        TerrainRendererOptions rendererOptions,
        IHighlightService<TPixel> highlightService,
        WorldMetrics worldMetrics)
    {
        // block rect
        var chunkRect = renderRequest.BlockRect.ToChunkRect(worldMetrics);
        // for shadow blocks
        chunkRect = ChunkRect.BoundsRectOf(chunkRect, renderRequest.BlockRect.Inflate(1).ToChunkRect(worldMetrics));
        // for highlight blocks
        if (rendererOptions.HighlightMode)
        {
            chunkRect = ChunkRect.BoundsRectOf(chunkRect,
                highlightService.GetDataSourceRect(renderRequest.BlockRect).ToChunkRect(worldMetrics));
        }

        return chunkRect;
    }

    public int GroupId => RenderRequest.GroupId;

    /// <summary>
    /// Does nothing unless shadows are enabled. The block rect is grown by one full 256-block tile
    /// on each side before being converted to tiles, so shadows cast from neighbouring tiles are
    /// available.
    /// </summary>
    public void CreateShadowmapRequests(Dictionary<IntPoint, IRef<IChunkProcessorRequest>> shadowmapRequests)
    {
        if (!RendererOptions.UseShadows) return;

        _shadowmapTileRect = RenderRequest.BlockRect
            .Inflate(256)
            .ToTileRect(256);

        _shadowmapRequests = new IRef<IChunkProcessorRequest>[
            _shadowmapTileRect.Width,
            _shadowmapTileRect.Height];

        for (var x = 0; x < _shadowmapTileRect.Width; x++)
        for (var y = 0; y < _shadowmapTileRect.Height; y++)
        {
            var point = new IntPoint(x, y) + _shadowmapTileRect.TopLeft;
            // The dictionary is shared by the caller, so requests that touch the same tile reuse
            // one shadowmap request instead of creating another.
            if (!shadowmapRequests.TryGetValue(point, out var shadowmapRequest))
            {
                var shadowMode = RendererOptions.ShadowMode;
                // Above zoom level 2 the opacity-based mode is replaced by the blockstate-based
                // one for newly created tile requests.
                if (shadowMode == ShadowMode.BlockmapWithOpacity &&
                    RenderRequest.ZoomLevel > 2)
                {
                    shadowMode = ShadowMode.BlockmapWithBlockstate;
                }

                // Created with CancellationToken.None, so the shared tile request does not depend
                // on this request's token; the dictionary keeps the reference returned by Create.
                shadowmapRequest = RefCountable.Create<IChunkProcessorRequest>(new ShadowmapChunkProcessorRequest(point.ToBlockRect(256).ToChunkRect(WorldMetrics),
                    BlockRegistry,
                    SliceGeneratorOptions,
                    SliceGeneratorBlockStateSettingsProvider,
                    CancellationToken.None,
                    BlockTagAssociations,
                    BlockStateTagNameAssociations,
                    shadowMode,
                    WorldMetrics,
                    WorldType,
                    BlockModelShadowMapSource,
                    GroupId)).Value;

                shadowmapRequests.Add(point, shadowmapRequest);
            }
            var itemObject = (ShadowmapChunkProcessorRequest)shadowmapRequest.Item;
            // Each consumer registers itself and holds its own clone; both are undone together in
            // ReleaseShadowmapRequest.
            itemObject.AddConsumer();
            _shadowmapRequests[x, y] = shadowmapRequest.Clone();
        }

        // Registered only after the array is filled so OnCancel releases every entry; if the token
        // is already cancelled, Register runs OnCancel at once.
        _cancellationRegistration = CtsToken.Register(OnCancel);
    }

    /// <summary>
    /// The chunk point is ignored; any single chunk error marks the whole render as unsuccessful.
    /// </summary>
    public void ChunkLoadError(ChunkPoint chunkPoint)
    {
        _isFaulted = true;
    }

    public async Task DoneAsync()
    {
        // Marks the request finished first, so any late ProcessChunk call throws instead of
        // writing into states that are about to be disposed.
        Interlocked.CompareExchange(ref _isFinished, 1, 0);
        IShadowMap? shadowMap = null;
        try
        {
            // If already cancelled, control goes straight to the finally block, which reports an
            // empty result.
            CtsToken.ThrowIfCancellationRequested();
            if (_renderState != null)
            {
                // Shading and shadow maps are skipped when no pixel was rendered.
                if (!_renderState.RenderedDestRect.IsEmpty)
                {
                    // Takes ownership of the array, so OnCancel and Dispose find null and do not
                    // release these references a second time.
                    var shadowmapRequests = Interlocked.CompareExchange(ref _shadowmapRequests, null, _shadowmapRequests);
                    if (shadowmapRequests != null)
                    {
                        try
                        {
                            var shadowmapTasks = new List<Task>(shadowmapRequests.Length);
                            for (var i = 0; i < shadowmapRequests.GetLength(0); i++)
                            for (var j = 0; j < shadowmapRequests.GetLength(1); j++)
                            {
                                shadowmapTasks.Add(((ShadowmapChunkProcessorRequest)shadowmapRequests[i, j].Item).FinishedTask.Task);
                            }
                            // WaitAsync lets cancellation end the wait without stopping the shared
                            // tile tasks.
                            await Task.WhenAll(shadowmapTasks).WaitAsync(CtsToken).ConfigureAwait(false);

                            var shadowMaps = new IRef<IShadowMap>?[
                                shadowmapRequests.GetLength(0),
                                shadowmapRequests.GetLength(1)];
                            for (var i = 0; i < shadowMaps.GetLength(0); i++)
                            for (var j = 0; j < shadowMaps.GetLength(1); j++)
                            {
                                // Each tile's shadow map is cloned so this request holds its own
                                // reference independent of the tile request released below.
                                shadowMaps[i, j] = ((ShadowmapChunkProcessorRequest)shadowmapRequests[i, j].Item).CloneShadowMap();
                            }

                            // Combines the tile grid into one map over _shadowmapTileRect; it is
                            // disposed in the outer finally block.
                            shadowMap = new CompositeShadowMap(_shadowmapTileRect, 256, shadowMaps, WorldMetrics);
                        }
                        finally
                        {
                            // Releases the tile references whether the wait succeeded, failed or
                            // was cancelled.
                            foreach (var r in shadowmapRequests)
                            {
                                ReleaseShadowmapRequest(r);
                            }
                        }
                    }

                    // Applies shading from the elevation map built in ProcessChunk; shadowMap
                    // stays null when shadows are off, and the zoom >= 3 flag is passed as a
                    // separate argument.
                    await Task.Run(() =>
                    {
                        _renderState.ApplyShade(_renderState.BlockRect,
                            _shaderState!.ElevationMap,
                            shadowMap,
                            _shadowCaster?.Item,
                            _renderState.ZoomLevel >= 3,
                            RendererOptions.UseElevationShading,
                            RendererOptions.UseCaveEnhancements);
                    }, CtsToken).ConfigureAwait(false);
                }
            }

            // In highlight mode, the already rendered image is adjusted first and the highlight is
            // then drawn over it.
            if (_highlightState != null && _renderState != null)
            {
                await Task.Run(() =>
                {
                    // WrapMemory works on the render state's pixel memory in place, so Mutate
                    // writes straight into the destination buffer.
                    using var img = Image.WrapMemory<TPixel>(
                        _renderState.DestPixels,
                        _renderState.DestRect.Width,
                        _renderState.DestRect.Height);

                    img.Mutate(ctx =>
                    {
                        // Each adjustment is skipped when its factor is exactly 1.0, leaving the
                        // pixels untouched.
                        if (RendererOptions.HighlightSaturationFactor != 1.0)
                            ctx.Saturate((float)RendererOptions.HighlightSaturationFactor);
                        if (RendererOptions.HighlightContrastFactor != 1.0)
                            ctx.Contrast((float)RendererOptions.HighlightContrastFactor);
                        if (RendererOptions.HighlightLightnessFactor != 1.0)
                            ctx.Lightness((float)RendererOptions.HighlightLightnessFactor);
                    });
                }).ConfigureAwait(false);

                await Task.Run(() => _highlightState.Draw(_renderState), CtsToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike; the states are nulled after
            // disposal.
            if (_shaderState != null)
            {
                _shaderState.Dispose();
                _shaderState = null;
            }

            shadowMap?.Dispose();

            if (_highlightState != null)
            {
                _highlightState.Dispose();
                _highlightState = null;
            }

            if (CtsToken.IsCancellationRequested)
            {
                // A cancelled render reports a default result with no chunk or pixel counts.
                await RenderRequest.Finish(new TerrainRenderResult
                {
                }).ConfigureAwait(false);
            }
            else
            {
                // Otherwise success depends only on whether any chunk load error was reported.
                await RenderRequest.Finish(new TerrainRenderResult
                {
                    IsCompletedSuccessfully = !_isFaulted,
                    RenderedChunks = _renderState?.RenderedChunks ?? 0,
                    RenderedPixelRect = _renderState?.RenderedDestRect ?? IntRect.Empty
                }).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Must run before any chunk is preprocessed or processed; the highlight state is created only
    /// in highlight mode.
    /// </summary>
    public void Prepare()
    {
        RenderRequest.Prepare();
        _renderState = new TerrainRendererState<TPixel>(
            RenderRequest.BlockRect,
            RenderRequest.DestPixels,
            RenderRequest.DestStride,
            RenderRequest.DestX,
            RenderRequest.DestY,
            RenderRequest.ZoomLevel,
            StyleProvider,
            RendererOptions,
            ModelRenderProvider,
            BlockRegistry,
            BiomeTintsProvider,
            BiomeColorProvider,
            SliceGeneratorBlockStateSettingsProvider,
            WorldMetrics,
            RenderRequest.DestPixelHeightmap);

        // The shading rect is one block larger than the render rect, so border pixels have
        // neighbour elevations to compare against.
        _shaderState = new TerrainShaderState(
            RenderRequest.BlockRect.Inflate(1),
            BlockRegistry,
            SliceGeneratorBlockStateSettingsProvider);

        if (RendererOptions.HighlightMode)
        {
            _highlightState = new TerrainHighlightState<TPixel>(RenderRequest.BlockRect, HighlightService, WorldMetrics);
        }
    }

    /// <summary>
    /// Awaited per chunk before ProcessChunk, so the tag, slice-setting, style, tint and model
    /// tables cover every block, block state and biome that chunk contains.
    /// </summary>
    public async Task PreprocessChunkAsync(IWorldChunk chunk, ChunkPreprocessState state)
    {
        await BlockTagAssociations.EnsureGenerated(state.Blocks).ConfigureAwait(false);
        await BlockStateTagNameAssociations.EnsureGenerated(state.BlockStates).ConfigureAwait(false);
        await SliceGeneratorBlockStateSettingsProvider.EnsureGenerated(state.BlockStates).ConfigureAwait(false);
        // A MaxY other than short.MaxValue means the slice is capped in height, which the style
        // provider is told about.
        var isSliceLimited = SliceGeneratorOptions.MaxY != short.MaxValue;
        await StyleProvider.EnsureAccessible(state.Blocks, state.BlockStates, state.Biomes, isSliceLimited).ConfigureAwait(false);
        await BiomeTintsProvider.EnsureGenerated(state.Biomes).ConfigureAwait(false);

        // Same condition that ProcessChunk uses to choose textured rendering, so models are
        // generated only when they will be drawn.
        if (RendererOptions.UseBlockModels && ModelRenderProvider != null && _renderState!.ZoomLevel >= 2)
        {
            await ModelRenderProvider.EnsureGenerated(state.BlockStates).ConfigureAwait(false);
        }

        if (_highlightState != null && _highlightState.IsInterestedInBlocks(state.BlockStates, state.Biomes))
        {
            _highlightInputRect = _highlightState.DataSourceBlockRect;
        }
    }

    /// <summary>
    /// Biomes are always loaded because ProcessChunk converts with includeBiomes: true; block light
    /// is loaded only for night mode.
    /// </summary>
    public void ChunkLoaderInit(ChunkLoaderOptions chunkLoaderOptions)
    {
        chunkLoaderOptions.LoadBiomes = true;
        if (RendererOptions.NightMode)
        {
            chunkLoaderOptions.LoadBlockLight = true;
        }
    }

    public WorldMetrics WorldMetrics { get; } = worldMetrics;

    public WorldType WorldType { get; } = worldType;

    public void ProcessChunk(ChunkPoint chunkPoint, IWorldChunk chunk, CancellationToken ctsToken)
    {
        // Calls arriving after DoneAsync are rejected rather than ignored.
        if (_isFinished != 0) throw new InvalidOperationException("ChunkProcessorRequest is finished");
        if (CtsToken.IsCancellationRequested || ctsToken.IsCancellationRequested) return;

        // global skip conditions
        if (chunk.Sections.Count == 0) return;
        // A missing InhabitedTime counts as 0, so such chunks are skipped when only inhabited
        // chunks are wanted.
        if (RendererOptions.InhabitedChunksOnly && (chunk.InhabitedTime ?? 0L) < 1L) return;

        // Stops the block loop when either the request's token or the per-call token is cancelled.
        using var combinedToken = CancellationTokenSource.CreateLinkedTokenSource(CtsToken, ctsToken);

        if (RendererOptions.HighlightMode)
        {
            // Chunk-level highlight data sources receive the whole chunk when their chunk rect
            // contains it.
            for (var i = 0; i < _highlightState!.ChunkDataSources.Count; i++)
            {
                var ds = _highlightState.ChunkDataSources[i];
                if (ds.ChunkRect.Contains(chunkPoint))
                    ds.ProcessChunk(chunkPoint, chunk);
            }
        }

        // Counted once the global skip checks pass, even if none of the chunk's blocks fall in any
        // rect below.
        Interlocked.Increment(ref _renderState!.RenderedChunks);

        var useBlockModels = RendererOptions.UseBlockModels && ModelRenderProvider != null && _renderState.ZoomLevel >= 2;

        // Both converters come from pools and are returned in the nested finally blocks, including
        // on the early returns inside.
        var blocksConverter = ConverterPools.BlocksToTerrainDbConverterPool.Get();
        try
        {
            var sliceConverter = ConverterPools.TerrainDbBlocksToSliceBlocksConverterPool.Get();
            try
            {
                blocksConverter.ResetToChunk(chunk, WorldMetrics, WorldType,
                    BlockRegistry.Air, RendererOptions.NightMode, includeBiomes: true);

                var baseRect = chunkPoint.ToBlockRect(WorldMetrics);
                var renderRect = BlockRect.Intersect(baseRect, _renderState.BlockRect);
                var shadowRect = BlockRect.Intersect(baseRect, _shaderState!.BlockRect);
                var highlightRect = _highlightState == null
                    ? BlockRect.Empty
                    : BlockRect.Intersect(baseRect, _highlightInputRect);

                // One bounding rect covering all three purposes lets a single pass over the blocks
                // serve rendering, shading and highlighting.
                var unionRect = BlockRect.BoundsRectOf(
                    BlockRect.BoundsRectOf(renderRect, shadowRect),
                    highlightRect);

                if (unionRect.IsEmpty) return;

                var renderedDestRectChunk = IntRect.Empty;

                // Rows by Z, then columns by X within each row.
                for (var blockZ = unionRect.Top; blockZ < unionRect.Bottom; blockZ++)
                for (var blockX = unionRect.Left; blockX < unionRect.Right; blockX++)
                {
                    var blockPoint = new BlockPoint(blockX, blockZ);

                    var inRender = _renderState.BlockRect.Contains(blockPoint);
                    var inShadow = _shaderState.BlockRect.Contains(blockPoint);
                    var inHighlight = _highlightState != null && _highlightInputRect.Contains(blockPoint);

                    // The bounding rect can contain blocks that lie in none of the three rects;
                    // those are skipped.
                    if (!(inRender || inShadow || inHighlight)) continue;
                    // Checked per block, so cancellation takes effect within a chunk.
                    if (combinedToken.IsCancellationRequested) return;

                    if (inShadow)
                    {
                        // The converters are reset before each use because reading a block column
                        // advances their state; rendering and every highlight source reset them
                        // again.
                        blocksConverter.ResetToBlockPoint(blockPoint, WorldMetrics, WorldType);

                        sliceConverter.Reset(SliceGeneratorBlockStateSettingsProvider, SliceGeneratorOptions, BlockRegistry,
                            blocksConverter, chunk.MaxY,
                            skipShadelessBlocks: false, skipShadowlessBlocks: false);

                        // When MoveNext yields nothing for the column, no elevation is recorded
                        // for this block.
                        if (sliceConverter.MoveNext())
                            _shaderState.GenerateElevationMap(blockPoint, sliceConverter, (short)RendererOptions.WaterVisibilityRange);
                    }

                    if (inRender)
                    {
                        blocksConverter.ResetToBlockPoint(blockPoint, WorldMetrics, WorldType);

                        sliceConverter.Reset(SliceGeneratorBlockStateSettingsProvider, SliceGeneratorOptions, BlockRegistry,
                            blocksConverter, chunk.MaxY,
                            skipShadelessBlocks: false, skipShadowlessBlocks: false);

                        if (sliceConverter.MoveNext())
                        {
                            var chunkRelative = blockPoint.ToChunkRelative(WorldMetrics);
                            // The tint is read from the chunk using chunk-relative coordinates.
                            var tint = chunk.GetTint(chunkRelative.X, chunkRelative.Z);

                            // Textured rendering needs block models enabled, a model provider and
                            // zoom level 2 or higher; otherwise the plain block renderer is used.
                            if (useBlockModels)
                            {
                                _renderState.RenderBlockTextured(
                                    blockPoint,
                                    sliceConverter,
                                    tint,
                                    ref renderedDestRectChunk,
                                    RendererOptions.NightMode,
                                    _renderState.DestRect.Width,
                                    useBlockModels);
                            }
                            else
                            {
                                _renderState.RenderBlock(blockPoint, sliceConverter, tint, ref renderedDestRectChunk);
                            }
                        }
                    }

                    // Each highlight block data source whose rect contains the block gets a
                    // freshly reset slice of that column.
                    if (RendererOptions.HighlightMode & inHighlight)
                    {
                        for (var i = 0; i < _highlightState!.BlockDataSources.Count; i++)
                        {
                            var ds = _highlightState.BlockDataSources[i];
                            if (!ds.BlockRect.Contains(blockPoint)) continue;

                            blocksConverter.ResetToBlockPoint(blockPoint, WorldMetrics, WorldType);

                            sliceConverter.Reset(SliceGeneratorBlockStateSettingsProvider, SliceGeneratorOptions, BlockRegistry,
                                blocksConverter, chunk.MaxY,
                                skipShadelessBlocks: false, skipShadowlessBlocks: false);

                            ds.ProcessBlock(blockPoint, sliceConverter, chunk);
                        }
                    }
                }

                // Dirty pixel bounds are gathered per chunk and merged into the state once, not
                // per block.
                if (!renderedDestRectChunk.IsEmpty)
                {
                    _renderState.AddRenderedRect(renderedDestRectChunk);
                }
            }
            finally
            {
                ConverterPools.TerrainDbBlocksToSliceBlocksConverterPool.Return(sliceConverter);
            }
        }
        finally
        {
            ConverterPools.BlocksToTerrainDbConverterPool.Return(blocksConverter);
        }
    }

    private int _disposed;
    public void Dispose()
    {
        // A second Dispose throws ObjectDisposedException instead of decrementing the instance
        // count twice.
        ObjectDisposedException.ThrowIf(Interlocked.CompareExchange(ref _disposed, 1, 0) != 0, this);
        ReleaseShadowmapRequests();
        _cancellationRegistration.Dispose();
        // The shadow caster reference is released here, not in DoneAsync, which still reads it
        // while shading.
        _shadowCaster?.Dispose();
        Interlocked.Decrement(ref TerrainRendererChunkProcessorRequest.InstanceCount);
    }
}
