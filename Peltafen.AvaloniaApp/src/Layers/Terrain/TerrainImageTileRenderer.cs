/*
 * Renders terrain map tiles, either from a per-zoom tile cache or by queuing render requests to a
 * terrain renderer service. StartRenderCore starts one task per tile state. Each task finishes the
 * state early, serves the tile from cache, or produces requests, and all requests go to the
 * service in one batch once every task is done. Tiles at zoom 0 or above become a single request
 * whose callback shows the image and stores it. Negative-zoom tiles are assembled from zoom-0
 * subtiles drawn downscaled into a shared buffer, and a background task waits for all of them
 * before the final display, save and state finish. A cached tile is reused only when its stored
 * VersionHash and its SHA-256 over the source regions' hashes both match current values.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using CommunityToolkit.HighPerformance;
using Nito.Disposables.Internals;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Allocation;
using Peltafen.AvaloniaApp.TileCache;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;
using Peltafen.Core.Processing;
using Peltafen.Core.Tiles;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.AvaloniaApp.Layers.Terrain;

/// <summary>
/// Implements StartRenderCore for terrain tiles. Each tile reads VersionHash once, so that tile's
/// cache check and cache save use the same value even if the property changes in the meantime.
/// </summary>
public class TerrainImageTileRenderer : ImageTileRenderer
{
    /// <summary>
    /// Incremented atomically once per zoomed-out tile, so all subtile requests of one tile share a
    /// group id; zoomed-in requests always use group 0.
    /// </summary>
    private int _groupIdGenerator;
    /// <summary>
    /// Converts block rectangles to region rectangles when checking for regions and when computing
    /// source hashes.
    /// </summary>
    private readonly WorldMetrics _worldMetrics;

    public TerrainImageTileRenderer(
        IWorldDimension worldDimension,
        ITerrainRendererService<Bgra32> terrainRendererService,
        WorldMetrics worldMetrics,
        ZoomTileCache<PixelMemoryTile<Bgra32>> tileCache,
        Serilog.ILogger logger)
        : base(logger)
    {
        WorldDimension = worldDimension;
        _worldMetrics = worldMetrics;
        TerrainRendererService = terrainRendererService;
        TileCache = tileCache;
    }

    public ZoomTileCache<PixelMemoryTile<Bgra32>> TileCache { get; }
    public IWorldDimension WorldDimension { get; }
    public ITerrainRendererService<Bgra32> TerrainRendererService { get; set; }
    public bool UsePixelDoubling { get; set; }
    /// <summary>
    /// Written into each cached tile's metadata and compared by string equality on load, so
    /// changing it invalidates every cached tile.
    /// </summary>
    public string? VersionHash { get; set; }

    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states)
    {
        // Filled concurrently by the thread-pool tasks below; it is handed to the service only
        // after every task has completed.
        var renderRequests = new ConcurrentStack<TerrainRenderRequest<Bgra32>>();

        try
        {
            // Each task is wrapped in Lazy, so nothing runs until Task.WhenAll reads the Value
            // properties.
            var tasks = new List<Lazy<Task>>();

            // Distinct zoom levels in order of first appearance; the task list is grouped by zoom
            // in that order.
            var zoomLevels = states.Select(s => s.TileRef.Item.ZoomLevel).Distinct().ToArray();

            foreach (var zoomLevel in zoomLevels)
            {
                tasks.AddRange(
                    states
                        .Where(s => s.TileRef.Item.ZoomLevel == zoomLevel)
                        .Select(
                            state => new Lazy<Task>(
                                () => Task.Run(
                                    async () =>
                                    {
                                        try
                                        {
                                            var tileRef = state.TileRef;
                                            var tile = (IAvaloniaImageTile)tileRef.Item;

                                            // Ends the tile without rendering if it was cancelled
                                            // or if the data source rect behind it covers no
                                            // region. That rect is the tile's block rect scaled by
                                            // the negated zoom level, then converted to regions.
                                            if (state.CtsTokenSource.IsCancellationRequested
                                                || !WorldDimension.Regions.HasRegions(
                                                    TerrainRendererService.GetDataSourceRect(
                                                            tile.TileKey.ToTilePoint().ToBlockRect(tile.TileSize))
                                                        .ScaleBy(-tile.ZoomLevel)
                                                        .ToRegionRect(_worldMetrics)))
                                            {
                                                await state.Finish()
                                                    .ConfigureAwait(false);
                                                return;
                                            }

                                            // Reads the state's current tile reference again
                                            // before choosing the render path.
                                            tileRef = state.TileRef;

                                            // Negative zoom levels are built from zoom-0 subtiles;
                                            // other levels render directly.
                                            if (tileRef.Item.ZoomLevel < 0)
                                            {
                                                var zoomOutRequests =
                                                    await GetZoomOutRequests(state)
                                                        .ConfigureAwait(false);

                                                // Null or empty means the tile was served from
                                                // cache, had no subtiles, or needs no render; its
                                                // state has already been finished in those cases.
                                                if (zoomOutRequests is { Count: > 0 })
                                                {
                                                    renderRequests.PushRange(zoomOutRequests.ToArray());
                                                }
                                            }
                                            else
                                            {
                                                var renderRequest = await GetZoomInRequest(state)
                                                    .ConfigureAwait(false);

                                                if (renderRequest != null)
                                                {
                                                    renderRequests.Push(renderRequest);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Cancellation is not logged, but the state is always
                                            // finished so the tile is not left pending.
                                            if (ex is not OperationCanceledException)
                                            {
                                                Logger.Error(ex, $"Exception (add) {ex.GetType().Name}: {ex.Message}");
                                            }

                                            await state.Finish()
                                                .ConfigureAwait(false);
                                        }
                                    }))));
                }

            // Evaluating l.Value starts each lazy task, so every tile is classified before the
            // service receives any request.
            await Task.WhenAll(tasks.Select(l => l.Value))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Per-tile failures are handled inside each task, so this only sees other failures;
            // rethrowing means the service is not started for this batch.
            if (ex is not OperationCanceledException)
            {
                Logger.Error(ex, $"Exception {ex.GetType().Name}: {ex.Message}");
            }

            throw;
        }

        // Starts rendering every collected request, from both zoom paths, in one call.
        await TerrainRendererService.StartRenderAsync(renderRequests)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only if the cache is open, has a store for the zoom level and holds the tile,
    /// and the tile's metadata matches both the given version hash and a freshly computed source
    /// hash. That source hash uses a 256-block tile rect scaled by the negated zoom.
    /// </summary>
    private async Task<bool> CanLoadFromCache(int zoomLevel, IntPoint tilePoint, string? versionHash,
        CancellationToken ctsToken)
    {
        if (TileCache == null
            || TileCache.IsClosed
            || !TileCache.HasZoomLevel(zoomLevel)
            || !TileCache.TileStores[zoomLevel].HasTile(tilePoint))
        {
            return false;
        }

        var metadata = await TileCache.TileStores[zoomLevel].GetTileMetadataAsync(tilePoint)
            .ConfigureAwait(false);

        if (metadata == null
            || metadata.VersionHash != versionHash
            || metadata.SourceVersionHash != GetSourceVersionHash(
                tilePoint.ToBlockRect(256)
                    .ScaleBy(-zoomLevel)
                    .ToRegionRect(_worldMetrics)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the single render request for a tile at zoom 0 or above, or returns null when the
    /// cache already satisfied it.
    /// </summary>
    private Task<TerrainRenderRequest<Bgra32>?> GetZoomInRequest(
        ImageTileRenderState state)
    {
        var versionHash = VersionHash;

        // On a cache hit the image is already loaded onto the tile, and the state is finished
        // here, so the caller must not render it.
        async Task<bool> TryLoadFromCache()
        {
            if (TileCache == null)
            {
                return false;
            }

            var result = await LoadFromCache(state, versionHash)
                .ConfigureAwait(false);

            if (result)
            {
                await state.Finish()
                    .ConfigureAwait(false);
                return true;
            }

            return false;
        }

        async Task<TerrainRenderRequest<Bgra32>?> TryGetZoomInRequest()
        {
            if (await TryLoadFromCache()
                    .ConfigureAwait(false))
            {
                return null;
            }

            // The cloned reference keeps the tile available until the request's finish callback
            // disposes it.
            var clone = state.TileRef.Clone();
            var tile = (IAvaloniaImageTile)clone.Item;
            var destRect = new IntRect(tile.TileX, tile.TileZ, 1, 1).ToBlockRect(tile.TileSize)
                .ScaleBy(-tile.ZoomLevel);

            // Computed before rendering, so the saved metadata reflects the region data at request
            // time; it is null when the cache has no store for this zoom, and no save happens
            // then.
            var sourceVersionHash =
                TileCache != null && TileCache.HasZoomLevel(tile.ZoomLevel)
                    ? GetSourceVersionHash(
                        tile.TileKey.ToTilePoint()
                            .ToBlockRect(tile.TileSize)
                            .ScaleBy(-tile.ZoomLevel)
                            .ToRegionRect(_worldMetrics))
                    : null;

            return new TerrainRenderRequest<Bgra32>(
                destRect,
                tile.ZoomLevel >= 0 ? tile.ZoomLevel : 0,
                state.CtsTokenSource.Token,
                groupId: 0,
                finishFunc: async request =>
                {
                    try
                    {
                        var destPixels = request.DestPixels;
                        // Displays and stores pixels only if the render produced data, completed
                        // successfully and the tile was not cancelled meanwhile.
                        if (!destPixels.IsEmpty && request.Result.IsCompletedSuccessfully
                                               && !state.CtsTokenSource.IsCancellationRequested)
                        {
                            await Dispatcher.UIThread.InvokeAsync(
                                    () => { tile.LoadImage(request.DestPixels, tile.TileSize, tile.TileSize, false); })
                                .GetTask().ConfigureAwait(false);

                            // Without an open cache holding this zoom level, the image is shown
                            // but not stored.
                            if (TileCache is not { IsClosed: false }
                                || !TileCache.HasZoomLevel(tile.ZoomLevel))
                            {
                                return;
                            }

                            using var imagePixelTile = new PixelMemoryTile<Bgra32>(
                                tile.TileKey.ToTilePoint(), tile.TileSize,
                                request.DestPixels, null);

                            await SaveToCache(tile.ZoomLevel, tile.TileKey.ToTilePoint(), imagePixelTile,
                                    sourceVersionHash!, versionHash!, state.CtsTokenSource.Token)
                                .ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Runs on every outcome, including exceptions from display or save, so the
                        // state is always finished and the clone released.
                        await state.Finish()
                            .ConfigureAwait(false);

                        clone.Dispose();
                    }
                },
                prepareFunc: null);
        }

        return TryGetZoomInRequest();
    }

    /// <summary>
    /// Finish callback for one zoom-0 subtile of a zoomed-out tile. It draws the result into the
    /// shared tile image, may refresh the display, and stores the subtile in the zoom-0 cache
    /// store. Completing its source signals the background waiter in GetZoomOutRequests.
    /// </summary>
    private async Task DrawSubTileAsync(
        TerrainRenderRequest<Bgra32> request,
        IAvaloniaImageTile tile,
        int imageWidth,
        int imageHeight,
        IntPoint subTilePoint,
        Stopwatch refreshStopwatch,
        IArrayPoolMemoryOwner<Bgra32> tilePixels,
        Image<Bgra32> tileImage,
        string? subtileSourceVersionHash,
        object tileImageLock,
        string? versionHash,
        ImageTileRenderState state,
        TaskCompletionSource<TerrainRenderResult> subTileCompletionSource)
    {
        try
        {
            var destPixels = request.DestPixels;
            if (!destPixels.IsEmpty && request.Result.IsCompletedSuccessfully)
            {
                using var subTileImage = Image.WrapMemory<Bgra32>(request.DestPixels, imageWidth, imageHeight);

                DrawSubtileImage(tile, subTilePoint, tilePixels.Memory, tileImage, request.DestPixels, subTileImage,
                    tileImageLock);

                await RefreshIfNeeded(tile, tilePixels.Memory, refreshStopwatch)
                    .ConfigureAwait(false);

                // Subtiles are always cached at zoom level 0, regardless of the parent tile's
                // zoom.
                if (TileCache == null || TileCache.IsClosed || !TileCache.HasZoomLevel(0))
                {
                    return;
                }

                using var imagePixelTile =
                    new PixelMemoryTile<Bgra32>(subTilePoint, tile.TileSize, request.DestPixels, null);

                await SaveToCache(0, subTilePoint, imagePixelTile, subtileSourceVersionHash!, versionHash!,
                        state.CtsTokenSource.Token)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Placed in finally so the waiter always wakes. The source is cancelled when the
            // render did not succeed, which keeps the parent tile from being displayed as final or
            // saved.
            if (!request.Result.IsCompletedSuccessfully)
            {
                subTileCompletionSource.SetCanceled();
            }
            else
            {
                subTileCompletionSource.SetResult(request.Result);
            }
        }
    }

    /// <summary>
    /// Shrinks a subtile by 2^-zoom with a box filter and places it in the tile image. Example with
    /// TileSize 256 at zoom -2: the factor is 4, each subtile becomes 64x64, the tile spans 4x4
    /// subtiles, and the subtile at offset (3,1) from the first covered subtile is drawn at pixel
    /// (192,64).
    /// </summary>
    private void DrawSubtileImage(
        IAvaloniaImageTile tile,
        IntPoint subTilePoint,
        Memory<Bgra32> tilePixels,
        Image<Bgra32> tileImage,
        Memory<Bgra32> subtilePixels,
        Image<Bgra32> subTileImage,
        object tileImageLock)
    {
        // Zoom is negative on this path, so -ZoomLevel is the shift; zoom -3 gives a factor of 8.
        var absZoomFactor = 1 << -tile.ZoomLevel;
        var dstPointSize = tile.TileSize / absZoomFactor;

        // Camera Rect for given tile
        var tileCamRect = new IntRect(tile.TileX, tile.TileZ, 1, 1)
            .ToBlockRect(tile.TileSize)
            .ScaleBy(-tile.ZoomLevel);

        using var tileClone = subTileImage.Clone(context => context.Resize(
            tile.TileSize / absZoomFactor,
            tile.TileSize / absZoomFactor,
            KnownResamplers.Box));

        // Offset of this subtile from the top-left subtile covered by the tile, in subtile units.
        var dstTopLeft = subTilePoint - (IntVector)tileCamRect.ToTileRect(tile.TileSize).TopLeft;

        tileImage.DrawFast(tileClone, dstTopLeft.X * dstPointSize, dstTopLeft.Z * dstPointSize);
    }

    /// <summary>
    /// Pushes the partly drawn buffer to the UI at most once per 250 ms per stopwatch. Each subtile
    /// gets its own stopwatch, started when its request is built, so it refreshes only if drawn
    /// more than 250 ms after that point.
    /// </summary>
    private async Task RefreshIfNeeded(
        IAvaloniaImageTile tile,
        Memory<Bgra32> tilePixels,
        Stopwatch refreshStopwatch)
    {
        if (refreshStopwatch.Elapsed.TotalMilliseconds > 250)
        {
            refreshStopwatch.Restart();

            await Dispatcher.UIThread.InvokeAsync(
                    () => { tile.LoadImage(tilePixels, tile.TileSize, tile.TileSize, true); })
                .GetTask().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fingerprints the source data by hashing, in a single SHA-256, the concatenated region hashes
    /// in ZX order, skipping regions without a hash. It returns uppercase hex, so any changed
    /// region hash changes the result.
    /// </summary>
    private string GetSourceVersionHash(RegionRect regionRect)
    {
        var sha256 = System.Security.Cryptography.SHA256.Create();

        byte[]? currentHashBytes = null;
        // One hash is held back each time, so the last one can be passed to TransformFinalBlock.
        foreach (var hashBytes in regionRect.EnumRegionsZx()
                     .Select(r => WorldDimension.Regions.GetRegionHash(r))
                     .WhereNotNull())
        {
            if (currentHashBytes != null)
            {
                sha256.TransformBlock(currentHashBytes, 0, currentHashBytes.Length, null, 0);
            }

            currentHashBytes = hashBytes;
        }

        if (currentHashBytes == null)
        {
            // No hashed regions gives the hash of empty input, the same result as hashing an empty
            // concatenation.
            return Convert.ToHexString(sha256.ComputeHash(Array.Empty<byte>()));
        }

        sha256.TransformFinalBlock(currentHashBytes, 0, currentHashBytes.Length);

        return Convert.ToHexString(sha256.Hash ?? Array.Empty<byte>());
    }

    /// <summary>
    /// Creates the zoom-0 subtile requests that together make up a zoomed-out tile, or returns null
    /// when the cache satisfied it or no subtile has regions.
    /// </summary>
    private async Task<IReadOnlyCollection<TerrainRenderRequest<Bgra32>>?> GetZoomOutRequests(
        ImageTileRenderState state)
    {
        var versionHash = VersionHash;

        async Task<bool> TryLoadFromCache()
        {
            if (TileCache == null)
            {
                return false;
            }

            var result = await LoadFromCache(state, versionHash)
                .ConfigureAwait(false);

            if (result)
            {
                await state.Finish()
                    .ConfigureAwait(false);
                return true;
            }

            return false;
        }

        async Task<List<TerrainRenderRequest<Bgra32>>?> TryGetZoomOutRequests()
        {
            if (await TryLoadFromCache()
                    .ConfigureAwait(false))
            {
                return null;
            }

            var clone = state.TileRef.Clone();
            var tile = (IAvaloniaImageTile)clone.Item;
            var destRect = new IntRect(tile.TileX, tile.TileZ, 1, 1).ToBlockRect(tile.TileSize)
                .ScaleBy(-tile.ZoomLevel);

            var imageWidth = tile.TileSize;
            var imageHeight = tile.TileSize;

            var tileImageLock = new object();

            // The zoom-0 tile grid area covered by this tile; at zoom -2 that is a 4x4 block of
            // subtiles.
            var destTileRect = destRect.ToTileRect(tile.TileSize);

            // Subtiles with no regions are skipped and stay zero in the buffer.
            var subTilePoints = destTileRect.EnumIntPointsZx()
                .Where(t =>
                    WorldDimension.Regions.HasRegions(
                        t.ToBlockRect(tile.TileSize)
                            .ToRegionRect(_worldMetrics)))
                .ToArray();

            // Subtiles are requested and drawn in random order rather than row by row.
            Random.Shared.Shuffle(subTilePoints);

            // Nothing to draw, so the tile is finished here and no request is produced.
            if (subTilePoints.Length == 0)
            {
                await state.Finish()
                    .ConfigureAwait(false);

                clone.Dispose();
                return null;
            }

            var subtileRenderRequests = new List<TerrainRenderRequest<Bgra32>>();
            var subTileCompletionSources = new List<TaskCompletionSource<TerrainRenderResult>>();
            var groupId = Interlocked.Increment(ref _groupIdGenerator);

            // Hash over the whole tile's source regions, used when the assembled tile is saved at
            // its own zoom level.
            var sourceVersionHash =
                TileCache is { IsClosed: false } && TileCache.HasZoomLevel(tile.ZoomLevel)
                    ? GetSourceVersionHash(
                        tile.TileKey.ToTilePoint()
                            .ToBlockRect(tile.TileSize)
                            .ScaleBy(-tile.ZoomLevel)
                            .ToRegionRect(_worldMetrics))
                    : null;

            // Shared buffer that every subtile draws into; it is displayed during refreshes and at
            // the end.
            var tilePixels = Allocator<Bgra32>.Shared
                .Allocate(tile.TileSize * tile.TileSize);

            // Zero-filled so areas that no subtile covers stay transparent black instead of
            // holding stale pooled data.
            tilePixels.Memory.Span.AsBytes().Fill(0);

            // Wraps the buffer without copying, so drawing into tileImage writes straight into
            // tilePixels.
            var tileImage = Image.WrapMemory<Bgra32>(
                tilePixels,
                tile.TileSize,
                tile.TileSize);

            try
            {
                foreach (var subTilePoint in subTilePoints)
                {
                    // A cancellation here is rethrown after the catch below disposes the image;
                    // the per-tile handler in StartRenderCore then finishes the state.
                    state.CtsTokenSource.Token.ThrowIfCancellationRequested();
                    var subTileCompletionSource = new TaskCompletionSource<TerrainRenderResult>();
                    subTileCompletionSources.Add(subTileCompletionSource);
                    var refreshStopWatch = Stopwatch.StartNew();

                    // A valid cached subtile is drawn immediately and needs no render request.
                    if (await CanLoadFromCache(0, subTilePoint, versionHash, state.CtsTokenSource.Token)
                            .ConfigureAwait(false))
                    {
                        using var img =
                            await LoadFromCache(0, subTilePoint, versionHash, state.CtsTokenSource.Token)
                                .ConfigureAwait(false);

                        if (img != null)
                        {
                            using var subTileImage = Image.WrapMemory<Bgra32>(img.Image, img.TileSize, img.TileSize);

                            DrawSubtileImage(tile, subTilePoint, tilePixels.Memory, tileImage, img.Image,
                                subTileImage, tileImageLock);

                            await RefreshIfNeeded(tile, tilePixels.Memory, refreshStopWatch)
                                .ConfigureAwait(false);

                            // A null result still counts as success in the final All check.
                            subTileCompletionSource.SetResult(null!);

                            continue;
                        }
                    }

                    // Null when the zoom-0 store is unavailable, in which case DrawSubTileAsync
                    // skips the save.
                    var subtileSourceVersionHash =
                        TileCache != null && TileCache is { IsClosed: false } && TileCache.HasZoomLevel(0)
                            ? GetSourceVersionHash(subTilePoint.ToBlockRect(tile.TileSize)
                                .ToRegionRect(_worldMetrics))
                            : null;

                    subtileRenderRequests.Add(new TerrainRenderRequest<Bgra32>(
                        subTilePoint.ToBlockRect(tile.TileSize),
                        0,
                        state.CtsTokenSource.Token,
                        groupId: groupId,
                        finishFunc: async request =>
                            await DrawSubTileAsync(request, tile, imageWidth, imageHeight, subTilePoint,
                                refreshStopWatch, tilePixels, tileImage, subtileSourceVersionHash, tileImageLock,
                                versionHash, state, subTileCompletionSource), prepareFunc: null));
                }
            }
            catch
            {
                tileImage.Dispose();
                throw;
            }

            // Every subtile added a completion source, whether it came from cache or from a
            // request.
            if (subTileCompletionSources.Count > 0)
            {
                // Runs in the background so the requests can be returned and started now.
                // Task.WhenAll throws if any subtile was cancelled, which skips the final display
                // and save but still reaches the finally block.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(subTileCompletionSources.Select(s => s.Task))
                            .ConfigureAwait(false);

                        // The fully assembled tile is displayed and saved only when all subtiles
                        // succeeded, nothing was cancelled and the cache stores this zoom level.
                        if (TileCache is { IsClosed: false }
                            && TileCache.HasZoomLevel(tile.ZoomLevel)
                            && subTileCompletionSources.All(s => s.Task.IsCompletedSuccessfully)
                            && !state.CtsTokenSource.IsCancellationRequested)
                        {
                            await Dispatcher.UIThread.InvokeAsync(() =>
                                    tile.LoadImage(tilePixels.Memory, tile.TileSize, tile.TileSize, false))
                                .GetTask().ConfigureAwait(false);

                            using var pixelTileImage = new PixelMemoryTile<Bgra32>(tile.TileKey.ToTilePoint(),
                                tile.TileSize, tilePixels.Memory, null);

                            await SaveToCache(tile.ZoomLevel, tile.TileKey.ToTilePoint(),
                                    pixelTileImage,
                                    sourceVersionHash!, versionHash!, state.CtsTokenSource.Token)
                                .ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // The image, state and clone are released only after all subtiles are
                        // done, because their callbacks keep drawing into tileImage until then.
                        tileImage.Dispose();

                        await state.Finish()
                            .ConfigureAwait(false);

                        clone.Dispose();
                    }
                });
            }
            else
            {
                tileImage.Dispose();

                await state.Finish()
                    .ConfigureAwait(false);

                clone.Dispose();
            }

            // May be empty when every subtile came from cache; the background task still finishes
            // the state.
            return subtileRenderRequests;
        }

        return await TryGetZoomOutRequests()
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the cached tile, or null if the cache check fails; the caller owns and disposes the
    /// result.
    /// </summary>
    private async Task<PixelMemoryTile<Bgra32>?> LoadFromCache(int zoomLevel, IntPoint tilePoint,
        string? versionHash,
        CancellationToken ctsToken)
    {
        if (!await CanLoadFromCache(zoomLevel, tilePoint, versionHash, ctsToken)
                .ConfigureAwait(false))
        {
            return null;
        }

        return await TileCache!.TileStores[zoomLevel].GetTileAsync(tilePoint, ctsToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the state's own tile from cache into its image on the UI thread and returns true;
    /// false means the tile must be rendered.
    /// </summary>
    private async Task<bool> LoadFromCache(ImageTileRenderState state, string? versionHash)
    {
        var zoomLevel = state.TileRef.Item.ZoomLevel;
        var tilePoint = state.TileRef.Item.TileKey.ToTilePoint();

        if (!await CanLoadFromCache(zoomLevel, tilePoint, versionHash, state.CtsTokenSource.Token)
                .ConfigureAwait(false))
        {
            return false;
        }

        var pixelTileImage =
            await TileCache!.TileStores[zoomLevel].GetTileAsync(tilePoint, state.CtsTokenSource.Token)
                .ConfigureAwait(false);

        if (pixelTileImage == null)
        {
            return false;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
                ((IAvaloniaImageTile)state.TileRef.Item).LoadImage(pixelTileImage.Image,
                    pixelTileImage.TileSize, pixelTileImage.TileSize, false))
            .GetTask().ConfigureAwait(false);

        // Disposed only after the awaited UI call has finished using its pixels.
        pixelTileImage.Dispose();

        return true;
    }

    /// <summary>
    /// Callers check for an open cache with this zoom store first. Pixels are written before
    /// metadata, and a tile without metadata fails CanLoadFromCache.
    /// </summary>
    private async Task SaveToCache(int zoomLevel, IntPoint tilePoint,
        PixelMemoryTile<Bgra32> tileImage, string sourceVersionHash,
        string versionHash, CancellationToken ctsToken)
    {
        await TileCache!.TileStores[zoomLevel].UpdateOrAddTileAsync(tilePoint, tileImage, ctsToken)
            .ConfigureAwait(false);

        await TileCache.TileStores[zoomLevel]
            .SetTileMetadataAsync(tilePoint,
                new TileMetadata { SourceVersionHash = sourceVersionHash, VersionHash = versionHash })
            .ConfigureAwait(false);
    }
}
