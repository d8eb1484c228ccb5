/*
 * Renders isometric or cabinet-projected map tiles into Avalonia image tiles. Sun shadows are
 * optional and come from a cache of shadow-map tiles that the chunk processor service fills. The
 * constructor builds the projection parameters, a shared ref-counted isometric context, the
 * caching viewport renderer and the tile renderer that joins them. StartRenderCore groups
 * requested tiles by zoom level and passes each group to Render. Render's callback either posts a
 * finished base-zoom tile straight to the UI thread, or shrinks native tiles into a per-state
 * composite until all its sub-tiles have arrived. A reader-writer lock makes disposal wait for
 * renders in flight, and a second lock runs render batches one at a time.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using MathNet.Spatial.Euclidean;
using Nito.AsyncEx;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Allocation;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Isometric;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Processing;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Shadows;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;
using DirectShadowCaster = Peltafen.Core.Isometric.DirectShadowCaster;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

public class NewIsometricImageTileRenderer : ImageTileRenderer
{
    /// <summary>
    /// Side length, in blocks, of each shadow-map cache tile; LoadShadowMapAsync turns a cache tile
    /// point into a block rectangle of this size before converting it to chunks.
    /// </summary>
    private const int SHADOWMAP_TILE_SIZE = 256;

    private readonly IBlockRegistry _blockRegistry;
    private readonly BlockTagAssociations _blockTagAssociations;
    private readonly BlockStateTagNameAssociations _blockStateTagNameAssociations;
    private readonly ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockStateSettingsProvider;
    private readonly SliceGeneratorOptions _sliceGeneratorOptions;
    private readonly IChunkProcessorService _chunkProcessorService;
    private readonly ShadowMapCache _shadowMapCache;
    private readonly IsometricRendererOptions _options;
    private readonly IRef<IIsometricContext> _isoContext;
    private readonly ISlicerSettings _slicerSettings;
    private readonly WorldMetrics _worldMetrics;
    private readonly int _tileSize;
    private readonly IWorld _world;
    /// <summary>
    /// Renders hold the reader side and DisposeAsyncCore takes the writer side, so disposal waits
    /// until every running StartRenderCore has released its lock.
    /// </summary>
    private readonly AsyncReaderWriterLock _disposeLock = new();
    /// <summary>
    /// Zoom at which one native tile fills one image tile at full _tileSize; a lower zoom shrinks
    /// each native tile by a factor of 2^(IsoBaseZoom - zoom).
    /// </summary>
    private readonly int IsoBaseZoom = IsoImageTileLayer.IsoBaseZoom;

    public IsometricTileRenderer TileRenderer { get; }

    public CachingIsometricViewportRenderer Renderer { get; }

    public IWorldDimension Dimension { get; }

    public NewIsometricImageTileRenderer(
        IWorld world,
        IWorldDimension dimension,
        WorldMetrics worldMetrics,
        Serilog.ILogger logger,
        int tileSize,
        IRef<IBlockStateModelProvider> blockStateModelProvider,
        IBlockStateQuadsProvider blockStateQuadsProvider,
        IBlockStateParamsProvider blockStateParamsProvider,
        IBlockRegistry blockRegistry,
        ITerrainRendererBlockStyleProvider styleProvider,
        ITerrainRendererBiomeTintsProvider biomeTintsProvider,
        BlockTagAssociations blockTagAssociations,
        BlockStateTagNameAssociations blockStateTagNameAssociations,
        ISlicerSettings slicerSettings,
        ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
        SliceGeneratorOptions sliceGeneratorOptions,
        IsometricRendererOptions options,
        IChunkProcessorService chunkProcessorService,
        int pitchNumerator = 8,
        int viewAngle = 0,
        IsometricProjectionKind projectionKind = IsometricProjectionKind.Isometric,
        double cabinetRecessionX = -0.25,
        double cabinetRecessionY = 0.25)
    : base(logger)
    {
        Dimension = dimension;
        _tileSize = tileSize;
        _slicerSettings = slicerSettings;
        _worldMetrics = worldMetrics;
        // Pitch is asin(pitchNumerator / 16), so the default numerator 8 gives asin(0.5), a
        // 30-degree pitch.
        var pitchDenominator = 16;

        _world = world;
        _options = options;
        _blockRegistry = blockRegistry;
        _blockTagAssociations = blockTagAssociations;
        _blockStateTagNameAssociations = blockStateTagNameAssociations;
        _sliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        _sliceGeneratorOptions = sliceGeneratorOptions;
        _chunkProcessorService = chunkProcessorService;
        _shadowMapCache = new ShadowMapCache(SHADOWMAP_TILE_SIZE, worldMetrics, LoadShadowMapAsync);

        // Shift binds looser than subtraction, so 1 << IsoBaseZoom - 4 is 2^(IsoBaseZoom - 4). The
        // isometric case scales it by sqrt(2) and converts 45 degrees plus viewAngle to radians;
        // any other projection kind throws.
        var renderParams = projectionKind switch
        {
            IsometricProjectionKind.Isometric => new IsometricRenderParams(
                Math.Sqrt(2.0) * (1 << IsoBaseZoom - 4),
                Math.Asin((double)pitchNumerator / pitchDenominator),
                (45.0 + viewAngle) * Math.PI / 180.0,
                viewAngle),
            IsometricProjectionKind.Cabinet => IsometricRenderParams.CreateCabinet(
                1 << IsoBaseZoom - 4, viewAngle,
                cabinetRecessionX,
                cabinetRecessionY),
            _ => throw new ArgumentOutOfRangeException(nameof(projectionKind), projectionKind, null),
        };

        // Computed once so the isometric context and the shadow caster below use the same sun
        // direction.
        var sunAngle = ShadowCasterPool.GetSunAngle(_options.SunAltitudeAngle, _options.SunDirectionAngle);

        // The context's shadow-map mode is null when shadows are off, and the same context
        // instance is shared with Renderer and with the shadow-map requests.
        _isoContext = RefCountable.Create<IIsometricContext>(
            new IsometricContext(
                renderParams.SpriteSize,
                blockStateModelProvider.Item,
                blockStateParamsProvider,
                blockStateQuadsProvider,
                renderParams,
                sunAngle,
                options.FlatShadingStyle,
                options.UseShadows ? options.ShadowMapMode : null)).Value;

        Renderer = new CachingIsometricViewportRenderer(
            renderParams,
            _isoContext,
            dimension.Regions,
            blockRegistry,
            styleProvider,
            biomeTintsProvider,
            blockTagAssociations,
            blockStateTagNameAssociations,
            worldMetrics,
            options,
            sliceGeneratorBlockStateSettingsProvider);

        DirectShadowCaster? shadowCaster = null;
        if (options.UseShadows)
        {
            // The caster's top Y follows the tile renderer's rule: TopY when UseTopY is set and
            // TopY is non-null, otherwise the dimension's MaxY.
            shadowCaster = new DirectShadowCaster(
                sunAngle,
                _slicerSettings.UseTopY ? _slicerSettings.TopY ?? Dimension.MaxY : Dimension.MaxY,
                true,
                _worldMetrics,
                _isoContext.Item.ShadowMapProvider);
        }

        // The Y range clips rendering to the slicer settings, falling back to the dimension's
        // bounds. The shadow cache is passed only when shadows are on, matching the optional
        // caster.
        TileRenderer = new IsometricTileRenderer(
            Renderer,
            tileSize,
            _slicerSettings.UseBottomY ? _slicerSettings.BottomY ?? Dimension.MinY : Dimension.MinY,
            _slicerSettings.UseTopY ? _slicerSettings.TopY ?? Dimension.MaxY : Dimension.MaxY,
            _worldMetrics,
            options.UseShadows ? _shadowMapCache : null,
            shadowCaster);
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        // Holding the writer lock while IsDisposed is set means any render that gets the reader
        // lock afterwards sees the flag and returns without touching the disposed renderer or
        // cache.
        using var _ = await _disposeLock.WriterLockAsync().ConfigureAwait(false);

        await Renderer.DisposeAsync().ConfigureAwait(false);
        IsDisposed = true;
        await base.DisposeAsyncCore().ConfigureAwait(false);
        await _shadowMapCache.DisposeAsync().ConfigureAwait(false);
        _isoContext.Dispose();
    }

    private readonly AsyncLock _renderLock = new();

    private bool IsDisposed { get; set; }

    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> imageStates)
    {
        // States are wrapped before the locks are taken so the finally block below can reach every
        // one of them.
        var states = imageStates.Select(s => new IsoTileRenderState(s)).ToList();
        using var _1 = await _disposeLock.ReaderLockAsync().ConfigureAwait(false);

        // Serializes whole render batches, so zoom groups from two calls never run TileRenderer at
        // the same time.
        using var _2 = await _renderLock.LockAsync().ConfigureAwait(false);

        try
        {
            // After disposal nothing is rendered, but the finally block still finishes each state.
            if (IsDisposed) return;

            // Render takes a single zoom level, so the batch is split by each tile's zoom and the
            // groups run one after another.
            var groupedStates = states.GroupBy(s => s.TileRef.Item.ZoomLevel, s => s);

            foreach (var grp in groupedStates)
            {
                await Render(grp.Key, grp).ConfigureAwait(false);
            }
        }
        finally
        {
            // Finishes any state left open by an early return, an exception, or a group that did
            // not deliver all of its sub-tiles.
            foreach (var state in states)
            {
                if (!state.IsFinished)
                {
                    await state.Finish().ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Loader passed to ShadowMapCache. It enqueues one global-shadow request covering the cache
    /// tile's chunks and waits for the request's completion source.
    /// </summary>
    private async Task<IRef<IShadowMap>?> LoadShadowMapAsync(IntPoint tilePoint, CancellationToken cancellationToken)
    {
        var chunkRect = tilePoint.ToBlockRect(_shadowMapCache.TileSize).ToChunkRect(_worldMetrics);

        // The using disposes the request after the shadow map has been cloned, so only the
        // returned clone outlives this method.
        using var request = RefCountable.Create<IChunkProcessorRequest>(
            new ShadowmapChunkProcessorRequest(
                chunkRect, _blockRegistry, _sliceGeneratorOptions, _sliceGeneratorBlockStateSettingsProvider,
                CancellationToken.None, _blockTagAssociations, _blockStateTagNameAssociations,
                ShadowMode.Global, _worldMetrics, _world.Type, _isoContext.Item.ShadowMapProvider));

        await _chunkProcessorService.EnqueueAsync(new[] { request.Value }).ConfigureAwait(false);

        await ((ShadowmapChunkProcessorRequest)request.Value.Item).FinishedTask.Task.ConfigureAwait(false);

        // Returns a clone taken from the finished request rather than the request's own map, since
        // the request is disposed on exit.
        return ((ShadowmapChunkProcessorRequest)request.Value.Item).CloneShadowMap();
    }

    private async Task Render(int zoomLevel, IEnumerable<IsoTileRenderState> states)
    {
        await TileRenderer.RenderTiles(
            states,
            zoomLevel,
            IsoBaseZoom,
            updateTileFunc: async (state, nativeTile, image, hittest) =>
            {
                // Tiles given to this renderer are expected to be AvaloniaImageTileWithHitTest;
                // any other tile type makes this cast throw.
                var tile = (AvaloniaImageTileWithHitTest)state.TileRef.Item;

                // At base zoom each native tile is exactly one image tile, so it is shown directly
                // without compositing.
                if (zoomLevel == IsoBaseZoom)
                {
                    // hack to resolve crashes related to cross-threading.. could definitely be improved
                    var imageClone = image.Clone();
                    var hittestClone = hittest?.Clone();

                    // The posted action owns the clones and runs after this callback has returned,
                    // so it must not use image or hittest directly.
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            if (hittestClone != null)
                            {
                                tile.SetHitTestBuffer(hittestClone.Value.Item);
                                // Clearing the local after handing the buffer to the tile stops
                                // the finally block from disposing it; only the image clone is
                                // always released.
                                hittestClone = null;
                            }

                            tile.LoadImage(imageClone.Item.Memory, _tileSize, _tileSize);
                        }
                        finally
                        {
                            imageClone.Dispose();
                            hittestClone?.Dispose();
                        }
                    });

                    // The state is finished as soon as the update is queued, before the UI thread
                    // has applied it.
                    await state.Finish().ConfigureAwait(false);
                    return;
                }

                // Example: with _tileSize 512 and zoom two below IsoBaseZoom, shrinkBy is 2 and
                // each native tile is reduced to 128×128, so 4×4 of them fill one tile.
                var shrinkBy = IsoBaseZoom - zoomLevel;
                var shrunkSize = _tileSize >> shrinkBy;

                // Concurrent callbacks for the same state may race here. CompareExchange keeps
                // only the first Lazy stored, and ExecutionAndPublication makes sure the shared
                // image is allocated once.
                if (state.TempImage == null)
                    Interlocked.CompareExchange(ref state.TempImage, new Lazy<IRef<Image<Rgba32>>>(() => RefCountable.Create(new Image<Rgba32>(_tileSize, _tileSize)).Value, LazyThreadSafetyMode.ExecutionAndPublication), null);
                // The hit-test buffer stores three shorts per pixel, matching the stride of 3 used
                // in the copy loop.
                if (state.TempHitTest == null)
                    Interlocked.CompareExchange(ref state.TempHitTest, new Lazy<IRef<IMemoryOwner<short>>>(() => RefCountable.Create<IMemoryOwner<short>>(Allocator<short>.Shared.Allocate(_tileSize * _tileSize * 3)).Value, LazyThreadSafetyMode.ExecutionAndPublication), null);

                // The difference between the native tile's position and subTilePoint, times
                // shrunkSize, gives the pixel offset of this sub-tile inside the composite.
                var subTilePoint = tile.TileKey.ToTilePoint().ScaleBy(shrinkBy);
                // WrapMemory uses the rendered buffer in place, and the Lanczos3 resize produces a
                // separate shrunk image, so the source buffer is not altered.
                using (var imageCont = Image.WrapMemory<Rgba32>(
                           image.Item.Memory,
                           _tileSize, _tileSize))
                using (var imageClone = imageCont.Clone(ctx => ctx.Resize(new Size(shrunkSize, shrunkSize), KnownResamplers.Lanczos3, false)))
                {
                    // Example: shrunkSize 128 and a native tile two columns right of subTilePoint
                    // is drawn at x = 256.
                    state.TempImage.Value.Item.DrawFast(
                        imageClone,
                        (nativeTile.X - subTilePoint.X) * shrunkSize,
                        (nativeTile.Z - subTilePoint.Z) * shrunkSize);

                    if (hittest != null)
                    {
                        var srcHit = hittest.Value.Item.Memory.Span;
                        var dstHit = state.TempHitTest.Value.Item.Memory.Span;

                        var dstXi = (nativeTile.X - subTilePoint.X) * shrunkSize;
                        var dstYi = (nativeTile.Z - subTilePoint.Z) * shrunkSize;

                        // Hit-test data is downsampled by picking the top-left pixel of each
                        // 2^shrinkBy block. With shrinkBy 1 and _tileSize 512, the pixel stride is
                        // 6 shorts and the row stride 3072.
                        var srcPixelStride = (1 << shrinkBy) * 3;
                        var srcRowStride = (1 << shrinkBy) * _tileSize * 3;

                        for (var y = 0; y < shrunkSize; y++)
                        {
                            var srcOffset = y * srcRowStride;
                            // Destination rows always use the full _tileSize width, because the
                            // composite buffer is full size even though only a shrunkSize square
                            // is written.
                            var dstOffset = ((dstYi + y) * _tileSize + dstXi) * 3;

                            for (var x = 0; x < shrunkSize; x++)
                            {
                                srcHit.Slice(srcOffset, 3).CopyTo(dstHit.Slice(dstOffset, 3));

                                srcOffset += srcPixelStride;
                                dstOffset += 3;
                            }
                        }
                    }

                    // Shift binds looser than multiplication, so the target is 1 << (shrinkBy *
                    // 2), i.e. 4^shrinkBy sub-tiles. With Interlocked, exactly one callback sees
                    // the count reach it.
                    var finished = Interlocked.Increment(ref state.RenderedSubTileCount) == 1 << shrinkBy * 2;

                    var now = DateTime.UtcNow;
                    // Partial composites are shown at most about every 250 ms between sub-tiles,
                    // rather than after each one.
                    var time = (now - state.LastUpdate).TotalMilliseconds > 250;

                    if (finished || time)
                    {
                        state.LastUpdate = now;

                        if (finished)
                        {
                            // The final composite is posted only if the shared image was ever
                            // created; the state is finished either way.
                            if (state.TempImage?.IsValueCreated == true)
                            {
                                // hack to resolve crashes related to cross-threading.. could definitely be improved
                                var img = state.TempImage.Value.Clone();
                                var hit = state.TempHitTest?.Value.Clone();

                                Dispatcher.UIThread.Post(() =>
                                {
                                    try
                                    {
                                        tile.LoadImage(img.Item);
                                        if (hit != null)
                                        {
                                            tile.SetHitTestBuffer(hit.Value.Item);
                                            // As at base zoom, clearing the local hands the
                                            // hit-test buffer to the tile instead of disposing it.
                                            hit = null;
                                        }
                                    }
                                    finally
                                    {
                                        img.Dispose();
                                        hit?.Dispose();
                                    }
                                });
                            }

                            await state.Finish().ConfigureAwait(false);
                        }
                        else if (state.TempImage?.IsValueCreated == true)
                        {
                            // hack to resolve crashes related to cross-threading.. could definitely be improved
                            var img = state.TempImage.Value.Clone();

                            // Progress updates post only the image; the hit-test buffer is handed
                            // to the tile once, when all sub-tiles are in.
                            Dispatcher.UIThread.Post(() =>
                            {
                                try
                                {
                                    tile.LoadImage(img.Item);
                                }
                                finally
                                {
                                    img.Dispose();
                                }
                            });
                        }
                    }
                }
            },
            CancellationToken.None).ConfigureAwait(false);
    }
}
