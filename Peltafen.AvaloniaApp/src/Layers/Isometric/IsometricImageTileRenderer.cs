/*
 * Renders isometric map tiles on background threads into pooled pixel and hit-test buffers, then
 * hands them to the UI thread. StartRenderCore groups each batch by zoom level. Base-zoom tiles
 * are rendered one per tile from held chunks and optional shadow maps. Lower zooms render every
 * covered base-size tile, shrink it, and compose the pieces into one image, pushing previews as
 * they go. Shadow maps come from a tile cache filled by LoadShadowMapAsync through the chunk
 * processor service. A reader-writer lock makes disposal wait for running batches, and a second
 * lock runs batches one after another.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Avalonia.Threading;
using Nito.AsyncEx;
using Serilog;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Allocation;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;
using Peltafen.Core;
using Peltafen.Core.BlockModelRender;
using Peltafen.Core.BlockModelRender.ImageSource;
using Peltafen.Core.Cache;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Processing;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.Normals;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

public class IsometricImageTileRenderer : ImageTileRenderer, IAsyncDisposable
{
    /// <summary>
    /// Exposes the shared viewport renderer; its chunk cache and render parameters are used by both
    /// render paths below.
    /// </summary>
    public CachingIsometricViewportRenderer Renderer => _renderer;

    /// <summary>
    /// Margin in blocks added on every side of the held chunk area before choosing shadow-map
    /// tiles, so shadow data just outside the visible chunks is also loaded.
    /// </summary>
    private const int SHADOWMAP_MARGIN = 128;

    /// <summary>
    /// Edge length in blocks of one cached shadow-map tile; it is passed to the cache, and
    /// LoadShadowMapAsync reads it back through _shadowMapCache.TileSize.
    /// </summary>
    private const int SHADOWMAP_TILE_SIZE = 256;

    private readonly CachingIsometricViewportRenderer _renderer;

    private readonly Font _font;

    private readonly ISlicerSettings _slicerSettings;

    private readonly WorldMetrics _worldMetrics;

    private readonly IBlockRegistry _blockRegistry;

    private readonly BlockTagAssociations _blockTagAssociations;

    private readonly IWorld _world;

    private readonly BlockStateTagNameAssociations _blockStateTagNameAssociations;

    private readonly IBlockModelShadowMapSource? _blockModelShadowMapSource;

    private readonly ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockStateSettingsProvider;

    private readonly SliceGeneratorOptions _sliceGeneratorOptions;

    private readonly IChunkProcessorService _chunkProcessorService;

    private readonly ShadowMapCache _shadowMapCache;

    /// <summary>
    /// Render batches take the reader side and DisposeAsyncCore takes the writer side, so disposal
    /// waits until every batch that already holds the lock has left.
    /// </summary>
    private readonly AsyncReaderWriterLock _disposeLock = new();

    private readonly IsometricRendererOptions _options;

    /// <summary>
    /// Serialises whole batches: a batch started while another runs waits here before grouping its
    /// states.
    /// </summary>
    private AsyncLock _renderLock = new();

    /// <summary>
    /// Base zoom level at which tiles are rendered directly; other levels are built by shrinking
    /// renders made at this level.
    /// </summary>
    private int IsoBaseZoom = IsoImageTileLayer.IsoBaseZoom;

    public IWorldDimension Dimension { get; }

    public IsometricImageTileRenderer(
        IWorld world,
        IWorldDimension dimension,
        WorldMetrics worldMetrics,
        ILogger logger,
        IRef<IBlockModelSource> blockModelSource,
        IRef<IIsometricBlockStateParamsProvider> paramsProvider,
        IRef<IBlockModelQuadSource> blockModelQuadSource,
        IBlockRegistry blockRegistry,
        ITerrainRendererBlockStyleProvider styleProvider,
        ITerrainRendererBiomeTintsProvider biomeTintsProvider,
        BlockTagAssociations blockTagAssociations,
        BlockStateTagNameAssociations blockStateTagNameAssociations,
        ISlicerSettings slicerSettings,
        ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
        SliceGeneratorOptions sliceGeneratorOptions,
        IsometricRendererOptions options,
        IBlockModelShadowMapSource? blockModelShadowMapSource,
        IChunkProcessorService chunkProcessorService,
        int pitchNumerator = 8, int viewAngle = 0,
        IsometricProjectionKind projectionKind = IsometricProjectionKind.Cabinet,
        double cabinetRecessionX = -0.25, double cabinetRecessionY = 0.25) : base(logger)
    {
        Dimension = dimension;
        _slicerSettings = slicerSettings;
        _worldMetrics = worldMetrics;
        // The pitch angle is asin(pitchNumerator / 16); with the default 8 that is asin(0.5), i.e.
        // 30 degrees.
        var pitch = pitchNumerator;
        const double pitchDiv = 16;
        _world = world;
        _options = options;
        _blockRegistry = blockRegistry;
        _blockTagAssociations = blockTagAssociations;
        _blockStateTagNameAssociations = blockStateTagNameAssociations;
        _blockModelShadowMapSource = blockModelShadowMapSource;
        _sliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        _sliceGeneratorOptions = sliceGeneratorOptions;
        _chunkProcessorService = chunkProcessorService;
        // The cache calls LoadShadowMapAsync for every 256-block tile it does not hold yet.
        _shadowMapCache = new ShadowMapCache(SHADOWMAP_TILE_SIZE, worldMetrics, LoadShadowMapAsync);
        
        // Standard uses scale sqrt(2)·2^(IsoBaseZoom−4), pitch asin(pitch/16) and yaw (45 +
        // viewAngle) degrees in radians; Cabinet uses 2^(IsoBaseZoom−4) with the two recession
        // factors. Each zoom step above 4 doubles the scale, and any other kind throws.
        var @params = projectionKind switch
        {
            IsometricProjectionKind.Standard => new IsometricRenderParams(
                Math.Sqrt(2) * (1 << (IsoBaseZoom - 4)),
                Math.Asin(pitch / pitchDiv),
                (45 + viewAngle) * Math.PI / 180,
                viewAngle),

            IsometricProjectionKind.Cabinet => IsometricRenderParams.CreateCabinet(
                1 << (IsoBaseZoom - 4), viewAngle,
                cabinetRecessionX, cabinetRecessionY),

            _ => throw new ArgumentOutOfRangeException(nameof(projectionKind), projectionKind, null)
        };

        // The renderer gets its own clone of the params provider reference and the sun direction
        // computed from the altitude and direction angles in the options.
        _renderer = new CachingIsometricViewportRenderer(@params, blockModelSource,
            paramsProvider.Clone(), dimension.Regions, blockRegistry, styleProvider, biomeTintsProvider,
            blockTagAssociations, blockStateTagNameAssociations, blockModelQuadSource, worldMetrics, options,
            sliceGeneratorBlockStateSettingsProvider, _blockModelShadowMapSource,
            ShadowCasterPool.GetSunAngle(_options.SunAltitudeAngle, _options.SunDirectionAngle));
    }

    /// <summary>
    /// Builds one shadow-map chunk request covering the chunks under a single cache tile. It waits
    /// for the chunk processor to finish that request and returns a clone of the result.
    /// </summary>
    private async Task<IRef<IShadowMap>?> LoadShadowMapAsync(IntPoint tilePoint, CancellationToken cancellationToken)
    {
        // The tile point becomes a block rectangle of TileSize blocks and then a chunk rectangle,
        // so the request covers exactly the chunks under that cache tile.
        using var request = RefCountable.Create<IChunkProcessorRequest>(new ShadowmapChunkProcessorRequest(
            tilePoint.ToBlockRect(_shadowMapCache.TileSize).ToChunkRect(_worldMetrics),
            _blockRegistry, _sliceGeneratorOptions, _sliceGeneratorBlockStateSettingsProvider,
            CancellationToken.None, _blockTagAssociations, _blockStateTagNameAssociations,
            ShadowMode.PowerMapBased, _worldMetrics,
            _world.Type,
            _blockModelShadowMapSource, -1));
        
        await _chunkProcessorService.EnqueueAsync(new[] { request.Value}).ConfigureAwait(false);
        // Enqueueing only schedules the request; this await on FinishedTask is what waits for the
        // shadow map to be produced.
        await ((ShadowmapChunkProcessorRequest) request.Value.Item).FinishedTask.Task.ConfigureAwait(false);
        // The map is cloned before the using on the request releases its reference, so the caller
        // owns a reference that outlives the request.
        return ((ShadowmapChunkProcessorRequest) request.Value.Item).CloneShadowMap();
    }

    /// <summary>
    /// Takes the writer lock first, so no batch holding the reader lock is still using the renderer
    /// or the shadow-map cache while they are torn down.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        using var _ = await _disposeLock.WriterLockAsync().ConfigureAwait(false);
        await _renderer.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsyncCore().ConfigureAwait(false);
        await _shadowMapCache.DisposeAsync().ConfigureAwait(false);
        // The shadow source is optional and only disposed when one was given.
        _blockModelShadowMapSource?.Dispose();
    }

    /// <summary>
    /// Returns at once: the batch runs as a fire-and-forget task that first takes the dispose
    /// reader lock and then the render lock.
    /// </summary>
    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states)
    {
        _ = Task.Run(async () =>
        {
            using var _ = await _disposeLock.ReaderLockAsync().ConfigureAwait(false);
            using var @lock = await _renderLock.LockAsync().ConfigureAwait(false);
            
            // Groups are handled in sequence; base-zoom tiles are rendered directly and all other
            // levels go through the downscaling path.
            var groups = states.GroupBy(s => s.TileRef.Item.ZoomLevel, s => s);
            foreach (var group in groups)
            {
                if (group.Key == IsoBaseZoom)
                    await RenderNative(group).ConfigureAwait(false);
                else
                    await RenderZoomOut(group.Key, group).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Renders base-zoom tiles. Chunk and shadow-map holds are acquired one tile at a time on this
    /// thread, then each tile is drawn in its own pool task, and the method waits for all of them.
    /// </summary>
    private async Task RenderNative(IEnumerable<ImageTileRenderState> states)
    {
        // Shadows need both the option and a shadow source; without them, no shadow caster or
        // shadow-map hold is created.
        var usingShadows = _options.UseShadows && _blockModelShadowMapSource != null;
        var usingFineHittest = usingShadows ? true : true;
        var shadowCaster = usingShadows ? new DirectShadowCaster(ShadowCasterPool.GetSunAngle(_options.SunAltitudeAngle, _options.SunDirectionAngle),
            (short) 320, true, _worldMetrics,
            _blockModelShadowMapSource) : null;

        var tasks = new List<Task>();
        foreach (var state in states)
        {
            // A tile cancelled before work starts is finished right away, and nothing is held or
            // allocated for it.
            if (state.CtsTokenSource.IsCancellationRequested)
            {
                _ = state.Finish();
                continue;
            }

            // The clone keeps the tile alive while background work runs; it is released only after
            // state.Finish completes.
            var clone = state.TileRef.Clone();
            var tile = (AvaloniaImageTileWithHitTest) clone.Item;
            
            var tileSize = tile.TileSize;
            var imgWidth = (int) tileSize;
            var imgHeight = (int) tileSize;
            
            // The tile is anchored to world coordinates at the fixed height 62, and the same value
            // is passed to the renderer below.
            var anchorBlockY = 62;
            var (millBaseX, millBaseY, millBaseZ) = TileTools.TileAnchorToWorld(tile.TileX, tile.TileZ, (int) tileSize, false, 0, anchorBlockY, 0, _renderer.RenderParams);

            // A slicer limit applies only when its Use flag is set, and a set flag with a null
            // value falls back to the dimension bound.
            var minY = !_slicerSettings.UseBottomY ? Dimension.MinY : (_slicerSettings.BottomY ?? Dimension.MinY);
            var maxY = !_slicerSettings.UseTopY ? Dimension.MaxY : (_slicerSettings.TopY ?? Dimension.MaxY);
                
            var chunkCandidates = _renderer.GetSourceChunkPoints(imgWidth, imgHeight, millBaseX, anchorBlockY, millBaseZ, minY, maxY);
                
            // The holder keeps the candidate chunks in the cache until it is disposed in the
            // task's finally block.
            var holder = await _renderer.ChunkCache.HoldAsync(chunkCandidates).ConfigureAwait(false);

            // Example: a block span 0..511 grows to −128..639, which reaches into the neighbouring
            // 256-block shadow tiles on both sides.
            var expandedRect = holder.ChunkRect.ToBlockRect(_worldMetrics).Inflate(SHADOWMAP_MARGIN).ToTileRect(_shadowMapCache.TileSize);

            var shadowMapHolder = usingShadows
                ? await _shadowMapCache.HoldShadowMapsAsync(expandedRect).ConfigureAwait(false)
                : null;

            tasks.Add(Task.Run(async () =>
            {
                IArrayPoolMemoryOwner<Rgba32>? destPixels = null;
                IArrayPoolMemoryOwner<short>? hittestBuffer = null;
                try
                {
                    // Cancellation between scheduling and running ends the task here; the finally
                    // block still finishes the state and releases the holders.
                    state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                    // Pooled buffers can be larger than requested, so every use works on a slice
                    // of exactly width × height elements.
                    destPixels = Allocator<Rgba32>.Shared.Allocate(imgWidth * imgHeight);
                    var destMemory = destPixels.Memory.Slice(0, imgWidth * imgHeight);
                    var destSpan = destMemory.Span;
                    destSpan.Fill(new Rgba32(0, 0, 0, 0));
                    // Three shorts per pixel. Every element starts at short.MaxValue, which pixels
                    // the renderer does not write keep.
                    hittestBuffer = Allocator<short>.Shared.Allocate(imgWidth * imgHeight * 3);
                    using var hittestFineBuffer = usingFineHittest ? Allocator<float>.Shared.Allocate(imgWidth * imgHeight * 3) : null;
                    
                    var hittestBufferMemory = hittestBuffer.Memory.Slice(0, imgWidth * imgHeight * 3);
                    var hittestBufferSpan = hittestBufferMemory.Span;
                    hittestBufferSpan.Fill(short.MaxValue);
                    
                    // Shadow maps are preloaded without a token, so only the chunk preload
                    // responds to tile cancellation.
                    if (shadowMapHolder != null)
                        await shadowMapHolder.PreloadAsync(CancellationToken.None).ConfigureAwait(false);
                    
                    await holder.PreloadAsync(state.CtsTokenSource.Token).ConfigureAwait(false);
                    
                    var shadowMap = shadowMapHolder?.GetCompositeShadowMap();
                    using (shadowMap)
                    {
                        // The Y range is the slicer range intersected with the range the held
                        // chunks cover, and the hit-test anchor is the render anchor truncated to
                        // integers.
                        _renderer.Render(destMemory.Span, imgWidth, imgHeight,
                            hittestBufferMemory, hittestFineBuffer?.Memory, millBaseX, anchorBlockY, millBaseZ,
                            (int) millBaseX, anchorBlockY, (int) millBaseZ,
                            Math.Max(minY, holder.MinY), Math.Min(maxY, holder.MaxY),
                            shadowMap?.Item, shadowCaster, state.CtsTokenSource.Token);

                        // Ownership hand-off: the locals are cleared so the finally block below
                        // skips these buffers and the clone, and the UI callback disposes them
                        // instead.
                        var hittestBufferCopy = hittestBuffer;
                        hittestBuffer = null;

                        var destPixelsCopy = destPixels;
                        destPixels = null;

                        var cloneCopy = clone;
                        clone = default;
                        
                        // The callback is not awaited, so this task does not wait for the UI
                        // thread before releasing its holds.
                        _ = Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            try
                            {
                                // If the tile was cancelled, loading is skipped, but the finally
                                // block still returns the buffers and finishes the state.
                                state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                                // LoadImage is given memory that goes back to the pool as soon as
                                // this callback ends.
                                tile.LoadImage(
                                    destMemory, imgWidth,
                                    imgHeight, isTemporary: false);
                                tile.SetHitTestBuffer(hittestBufferCopy);
                                // Cleared after SetHitTestBuffer so the disposal in finally skips
                                // the buffer now handed to the tile.
                                hittestBufferCopy = null;
                            }
                            finally
                            {
                                destPixelsCopy.Dispose();
                                hittestBufferCopy?.Dispose();
                                // Finish and the clone release are moved off the UI thread onto
                                // the thread pool.
                                _ = Task.Run(async () =>
                                {
                                    await state.Finish().ConfigureAwait(false);
                                    cloneCopy.Dispose();
                                });
                            }
                        });
                        
                    }
                }
                finally
                {
                    // These dispose calls only act on the failure path; after a hand-off both
                    // locals are null.
                    hittestBuffer?.Dispose();
                    destPixels?.Dispose();

                    // A clone that was not handed off means the UI callback was never queued, so
                    // the state is finished here instead.
                    if (!clone.IsEmpty)
                    {
                        await state.Finish().ConfigureAwait(false);
                        clone.Dispose();
                    }
                    
                    if (shadowMapHolder != null)
                        await shadowMapHolder.DisposeAsync().ConfigureAwait(false);
                        
                    // Chunk and shadow-map holds are released only after rendering ends, whether
                    // it succeeded or not.
                    await holder.DisposeAsync().ConfigureAwait(false);
                }
            }));
        }

        try
        {
            // Tasks that stop at ThrowIfCancellationRequested raise OperationCanceledException,
            // which is ignored here; any other exception still propagates.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
    
    
    /// <summary>
    /// Builds the block that renders one zoomed-out tile per message. It runs between 2 and 8 tiles
    /// at once, e.g. 2 on a 1-core machine, 4 on 4 cores and 8 on 16 cores. The bounded capacity
    /// makes SendAsync wait while the block is full.
    /// </summary>
    private ActionBlock<(ImageTileRenderState state, IRef<ITile> clone)> CreateStateActionBlock()
    {
        var usingShadows = _options.UseShadows && _blockModelShadowMapSource != null;
        var usingFineHittest = usingShadows ? true : true;
        var shadowCaster = usingShadows ? new DirectShadowCaster(ShadowCasterPool.GetSunAngle(_options.SunAltitudeAngle, _options.SunDirectionAngle),
            (short) 320, true, _worldMetrics,
            _blockModelShadowMapSource) : null;
        
        // Renders every base-size tile covered by one zoomed-out tile, shrinks each, and copies it
        // into its cell of the final image and hit-test buffer. Previews go to the UI at most
        // every 200 ms.
        async Task Impl((ImageTileRenderState state, IRef<ITile> clone) x)
        {
            var (state, clone) = x;
            
            if (state.CtsTokenSource.IsCancellationRequested)
            {
                // Finish and the clone release are moved to the pool so this worker slot frees up
                // at once.
                _ = Task.Run(async () =>
                {
                    await state.Finish().ConfigureAwait(false);
                    clone.Dispose();
                });
                return;
            }

            var stopWatch = Stopwatch.StartNew();
            
            try
            {
                try
                {
                    var finalTile = (AvaloniaImageTileWithHitTest) clone.Item;

                    var tileSize = finalTile.TileSize;
                    
                    var imageWidth = (int) tileSize;
                    var imageHeight = (int) tileSize;

                    var anchorBlockY = 62;

                    // Number of zoom steps below base. Each step halves the cell size, so with
                    // tileSize 256 and scale 2, 4×4 base tiles are each shrunk to 64 px.
                    var scale = IsoBaseZoom - clone.Item.ZoomLevel;
                    // The zoomed-out tile's block rectangle, scaled and converted back to tiles,
                    // gives the rectangle of base-size tiles it covers.
                    var subTileRect = new IntPoint(finalTile.TileX, finalTile.TileZ)
                        .ToBlockRect(tileSize)
                        .ScaleBy(scale)
                        .ToTileRect(tileSize);
                    
                    // Ref-counted so clones can keep the pooled buffer alive for previews and the
                    // final UI load after this scope ends.
                    using var finalDestPixels = RefCountable.Create(Allocator<Rgba32>.Shared.Allocate(imageWidth * imageHeight));
                    var finalDestMemory = finalDestPixels.Value.Item.Memory.Slice(0, imageWidth * imageHeight);
                    var finalDestSpan = finalDestMemory.Span;
                    finalDestSpan.Fill(new Rgba32(0, 0, 0, 0));
                    using var finalHittestBuffer = RefCountable.Create(Allocator<short>.Shared.Allocate(imageWidth * imageHeight * 3));
                    var finalHittestBufferMemory = finalHittestBuffer.Value.Item.Memory.Slice(0, imageWidth * imageHeight * 3);
                    var finalHittestBufferSpan = finalHittestBufferMemory.Span;
                    finalHittestBufferSpan.Fill(short.MaxValue);
                    // The image wraps the buffer itself, so drawing into finalImg writes straight
                    // into finalDestMemory, which the UI later loads.
                    using var finalImg = Image.WrapMemory<Rgba32>(finalDestMemory, imageWidth, imageHeight);

                    // Serialises drawing into finalImg from the parallel sub-tile workers.
                    var finalImgLock = new AsyncLock();
                    
                    // Every sub-tile renders its hit-test data against this one anchor, the
                    // top-left covered tile, instead of its own, so the copied values share a
                    // common origin.
                    var hitTestAnchor = TileTools.TileAnchorToWorld(subTileRect.Left, subTileRect.Top, (int) tileSize, false, 0, anchorBlockY, 0, _renderer.RenderParams);
                    var hitTestAnchorX = (int) hitTestAnchor.Item1;
                    var hitTestAnchorZ = (int) hitTestAnchor.Item3;

                    // let's run this partitioned
                    foreach (var part in subTileRect.EnumPartitions(16))
                    {
                        // Cancellation is checked between partitions; a partition that has started
                        // runs until its block completes.
                        if (state.CtsTokenSource.Token.IsCancellationRequested)
                            break;
                        
                        // A fresh block per partition renders up to ProcessorCount sub-tiles at
                        // once, with the same bounded capacity, on top of the outer block's
                        // parallelism.
                        var actionBlock = new ActionBlock<IntPoint>(async tile =>
                        {
                            state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                            
                            var (millBaseX, millBaseY, millBaseZ) = TileTools.TileAnchorToWorld(tile.X, tile.Z, (int) tileSize, false, 0, anchorBlockY, 0, _renderer.RenderParams);
            
                            // The same Y clamping as the native path: a limit applies only when
                            // enabled, with the dimension bound as fallback.
                            var minY = !_slicerSettings.UseBottomY ? Dimension.MinY : (_slicerSettings.BottomY ?? Dimension.MinY);
                            var maxY = !_slicerSettings.UseTopY ? Dimension.MaxY : (_slicerSettings.TopY ?? Dimension.MaxY);
                
                            var chunkCandidates = _renderer.GetSourceChunkPoints(imageWidth, imageHeight, millBaseX, anchorBlockY, millBaseZ, minY, maxY);
                    
                            var holder = await _renderer.ChunkCache.HoldAsync(chunkCandidates).ConfigureAwait(false);
                            
                            var expandedRect = holder.ChunkRect.ToBlockRect(_worldMetrics).Inflate(SHADOWMAP_MARGIN).ToTileRect(_shadowMapCache.TileSize);
                            
                            var shadowMapHolder = usingShadows
                                ? await _shadowMapCache.HoldShadowMapsAsync(expandedRect).ConfigureAwait(false)
                                : null;

                            try
                            {
                                state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                                
                                using var destPixels = Allocator<Rgba32>.Shared.Allocate(imageWidth * imageHeight);
                                var destMemory = destPixels.Memory.Slice(0, imageWidth * imageHeight);
                                destMemory.Span.Fill(new Rgba32(0, 0, 0, 0));
                                using var hittestBuffer = Allocator<short>.Shared.Allocate(imageWidth * imageHeight * 3);

                                var hittestBufferMemory = hittestBuffer.Memory.Slice(0, imageWidth * imageHeight * 3);
                                hittestBufferMemory.Span.Fill(short.MaxValue);
                                using var hittestFineBuffer = usingFineHittest ? Allocator<float>.Shared.Allocate(imageWidth * imageHeight * 3) : null;

                                // preload all in parallel
                                if (shadowMapHolder != null)
                                    await shadowMapHolder.PreloadAsync(CancellationToken.None).ConfigureAwait(false);
                                
                                await holder.PreloadAsync(state.CtsTokenSource.Token).ConfigureAwait(false);

                                var shadowMap = shadowMapHolder?.GetCompositeShadowMap();

                                using (shadowMap)
                                {
                                    _renderer.Render(destMemory.Span, imageWidth,
                                        imageHeight,
                                        hittestBufferMemory, hittestFineBuffer?.Memory, millBaseX, anchorBlockY, millBaseZ,
                                        hitTestAnchorX, anchorBlockY, hitTestAnchorZ,
                                        Math.Max(minY, holder.MinY), Math.Min(maxY, holder.MaxY),
                                        shadowMap?.Item, shadowCaster, state.CtsTokenSource.Token);

                                    // Holds are released as soon as rendering ends, not after
                                    // resizing. The locals are cleared so the finally block does
                                    // not release them a second time.
                                    _ = Task.Run(holder.DisposeAsync);
                                    holder = null!;
                                    if (shadowMapHolder != null)
                                    {
                                        _ = Task.Run(shadowMapHolder.DisposeAsync);
                                        shadowMapHolder = null!;
                                    }

                                    state.CtsTokenSource.Token.ThrowIfCancellationRequested();
            
                                    // Size of this sub-tile's cell in the final image, e.g. 256 >>
                                    // 2 = 64.
                                    var shrinkedSize = tileSize >> scale;
                                    using var sourceImg = Image.WrapMemory<Rgba32>(destMemory, imageWidth, imageHeight);
                                    using var resizedImg = sourceImg.Clone(ctx =>
                                    {
                                        // Lanczos3 down to the cell size, without companding.
                                        ctx.Resize(new Size(shrinkedSize, shrinkedSize), KnownResamplers.Lanczos3, false);
                                    });
            
                                    using (await finalImgLock.LockAsync().ConfigureAwait(false))
                                    {
                                        // copy stuff to the main image
                                        finalImg.Mutate(ctx =>
                                        {
                                            // Src composition replaces the destination pixels, so
                                            // transparent areas of the cell stay transparent
                                            // instead of being blended.
                                            ctx.SetGraphicsOptions(options => options.AlphaCompositionMode = PixelAlphaCompositionMode.Src);
                                            // The cell's pixel position is the sub-tile's offset
                                            // within the covered rectangle times the cell size.
                                            var offsetX = tile.Left - subTileRect.Left;
                                            var offsetY = tile.Top - subTileRect.Top;
                                            ctx.DrawImage(resizedImg, new Point(offsetX * shrinkedSize, offsetY * shrinkedSize),
                                                new Rectangle(0, 0, shrinkedSize, shrinkedSize), PixelColorBlendingMode.Normal, 1);
                                        });
                                    }

                                    // The stopwatch is shared by all sub-tiles of this zoomed-out
                                    // tile, so at most one preview is queued per 200 ms interval.
                                    if (stopWatch.ElapsedMilliseconds > 200)
                                    {
                                        stopWatch.Restart();
                                        // showing every 200ms is enough, faster would mean we are blocking workers because they are waiting for the image process lock
                                        var previewPixelsCopy = finalDestPixels.Value.Clone();
                                        _ = Dispatcher.UIThread.InvokeAsync(() =>
                                        {
                                            try
                                            {
                                                state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                                                // The preview loads the live final buffer marked
                                                // temporary, while other workers may still be
                                                // writing later cells into it.
                                                finalTile.LoadImage(finalDestMemory, imageWidth,
                                                    imageHeight, isTemporary: true);
                                            }
                                            finally
                                            {
                                                previewPixelsCopy.Dispose();
                                            }
                                        });
                                    }

                                    // Hit-test data is downsampled by nearest sample: each cell
                                    // pixel takes the three shorts at (dx << scale, dy << scale)
                                    // in the sub-tile buffer. Example: tileSize 256, scale 1, cell
                                    // (1,0), dx 5, dy 3 gives index 3·256 + 133 = 901 and source
                                    // 6·256 + 10 = 1546. No lock is needed because every sub-tile
                                    // writes only its own cell.
                                    for (var dy = 0; dy < shrinkedSize; dy++)
                                    {
                                        for (var dx = 0; dx < shrinkedSize; dx++)
                                        {
                                            var se = (tile.Left - subTileRect.Left) * shrinkedSize + dx;
                                            var index = ((tile.Top - subTileRect.Top) * shrinkedSize + dy) * imageWidth +
                                                se;
                                            var destIndex = (dy << scale) * (int) tileSize + (dx << scale);
                                            finalHittestBufferMemory.Span[index*3] = hittestBufferMemory.Span[destIndex*3];
                                            finalHittestBufferMemory.Span[index*3 + 1] = hittestBufferMemory.Span[destIndex*3 + 1];
                                            finalHittestBufferMemory.Span[index*3 + 2] = hittestBufferMemory.Span[destIndex*3 + 2];
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Non-null holders here mean an exception came before the early
                                // release; they are disposed on the pool.
                                if (holder != null)
                                {
                                    _ = Task.Run(holder.DisposeAsync);
                                }

                                if (shadowMapHolder != null)
                                {
                                    _ = Task.Run(shadowMapHolder.DisposeAsync);
                                }
                            }
                        }, new ExecutionDataflowBlockOptions()
                        {
                            MaxDegreeOfParallelism = Environment.ProcessorCount,
                            BoundedCapacity = Environment.ProcessorCount
                        });

                        try
                        {
                            foreach (var tile in part.EnumIntPointsZx())
                                await actionBlock.SendAsync(tile, state.CtsTokenSource.Token).ConfigureAwait(false);
                        }
                        finally
                        {
                            actionBlock.Complete();
                            await actionBlock.Completion.ConfigureAwait(false);
                        }
                    }
                    
                    // A cancellation seen between partitions stops here; the finally block still
                    // finishes the state.
                    state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                    

                    // Clones keep both final buffers alive for the UI callback after the usings on
                    // the originals end.
                    var finalHittestBufferCopy = finalHittestBuffer.Value.Clone();
                    var finalDestPixelsCopy = finalDestPixels.Value.Clone();
                    
                    // Ownership hand-off: clearing clone tells the finally block below that the UI
                    // callback will finish the state.
                    var cloneCopy2 = clone;
                    clone = default;
                    
                    { 
                        _ = Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            try
                            {
                                state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                                finalTile.LoadImage(
                                    finalDestMemory, imageWidth,
                                    imageHeight, isTemporary: false);
                                // The tile receives the item of the cloned hit-test reference.
                                finalTile.SetHitTestBuffer(finalHittestBufferCopy.Item);
                            }
                            finally
                            {
                                // Releases the callback's pixel reference; Finish and the clone
                                // release then move to the pool.
                                finalDestPixelsCopy.Dispose();
                                _ = Task.Run(async () =>
                                {
                                    await state.Finish().ConfigureAwait(false);
                                    cloneCopy2.Dispose();
                                });
                            }
                        });
                    }
                }
                finally
                {
                    // Runs only when the hand-off did not happen, e.g. after cancellation or an
                    // exception.
                    if (!clone.IsEmpty)
                    {
                        await state.Finish().ConfigureAwait(false);
                        clone.Dispose();
                    }
                }
            }
            catch
            {
            }

        }
        
        
        return new ActionBlock<(ImageTileRenderState state, IRef<ITile> clone)>(Impl, new ExecutionDataflowBlockOptions()
        {
            MaxDegreeOfParallelism = Math.Max(2, Math.Min(Environment.ProcessorCount, 8)),
            BoundedCapacity = Math.Max(2, Math.Min(Environment.ProcessorCount, 8)),
            CancellationToken = CancellationToken.None,
        });
    }
    

    /// <summary>
    /// Sends each state of one zoom level through a fresh state action block in row order, then
    /// waits for the block to drain. The batch, and so the render lock, is held until every tile is
    /// done.
    /// </summary>
    private async Task RenderZoomOut(int zoomLevel, IEnumerable<ImageTileRenderState> states)
    {
        // Levels at or above base have nothing to shrink from and return at once.
        if (zoomLevel >= IsoBaseZoom)
            return;
        
        // Each tile reference is cloned before the pool task starts, so the tiles stay alive while
        // they wait in the block's queue.
        var clones = states.Select(x => (x, x.TileRef.Clone())).ToList();

        await Task.Run(async () =>
        {
            var stateActionBlock = CreateStateActionBlock();
        
            try
            {
                // The key (TileZ << 32) + TileX sorts by Z, then X. Example: Z 1, X 3 gives
                // 4294967299, and Z 1, X −1 gives 4294967295, still below Z 1, X 0 because X fits
                // in 32 bits.
                foreach (var c in clones.OrderBy(g => ((long) g.Item2.Item.TileZ << 32) + g.Item2.Item.TileX))
                {
                    if (c.Item1.CtsTokenSource.IsCancellationRequested)
                    {
                        await c.Item1.Finish().ConfigureAwait(false); // will complete immediately due to the cancelled token
                        c.Item2.Dispose();
                        continue;
                    }
                
                    // SendAsync waits while the bounded block is full; no token is passed, so the
                    // wait ends only when a slot opens.
                    await stateActionBlock.SendAsync(c, CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                // Completing and awaiting the block ensures every queued tile has been processed
                // before the method returns.
                stateActionBlock.Complete();
                await stateActionBlock.Completion.ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }
}
