/*
 * Renders a batch of map tiles at one zoom level by splitting each tile into native-resolution
 * sub-tiles. Each sub-tile is drawn through the caching viewport renderer, and its color and
 * height buffers are handed to a caller-supplied callback. Tiles are grouped and ordered first.
 * For each group, chunk-cache holders are acquired for the sub-tiles of every tile not yet
 * cancelled, plus shadow map holders when a shadow map cache is set, into flat arrays that share
 * one index layout. Entries then pass through a two-stage Dataflow pipeline: a bounded transform
 * block preloads the holders, and a linked action block renders, calls back and disposes them.
 * Ownership of a holder moves to the pipeline once it is accepted; whatever is still left in the
 * arrays is disposed when the group ends or fails.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Dataflow;
using System.Buffers;
using CommunityToolkit.HighPerformance.Buffers;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Advanced;
using System.Linq;
using System.Diagnostics;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Core;
using Peltafen.Core.Isometric;
using Peltafen.Core.Cache;
using Peltafen.Allocation;
using Peltafen.Core.Shadows;


namespace Peltafen.Core.Isometric;

public class IsometricTileRenderer
{
    /// <summary>
    /// Margin in blocks added around each sub-tile's chunk rectangle before choosing shadow map
    /// tiles, so the held shadow maps also cover ground 128 blocks beyond the chunks being drawn.
    /// </summary>
    const int SHADOWMAP_MARGIN = 128;

    private readonly CachingIsometricViewportRenderer _renderer;
    private readonly int _tileSize;

    /// <summary>
    /// Vertical bounds used for every source-chunk query; Render also clamps each holder's own
    /// MinY/MaxY into this range.
    /// </summary>
    private readonly int _minY;
    private readonly int _maxY;

    private readonly WorldMetrics _worldMetrics;

    /// <summary>
    /// When null, no shadow map holders are created and Render receives a null shadow map.
    /// </summary>
    private readonly ShadowMapCache? _shadowMapCache;
    private readonly DirectShadowCaster _shadowCaster;

    public IsometricTileRenderer(CachingIsometricViewportRenderer viewportRenderer, int tileSize, int minY, int maxY, WorldMetrics worldMetrics, ShadowMapCache? shadowMapCache, DirectShadowCaster shadowCaster)
    {
        _renderer = viewportRenderer;
        _tileSize = tileSize;

        _minY = minY;
        _maxY = maxY;

        _worldMetrics = worldMetrics;

        _shadowMapCache = shadowMapCache;
        _shadowCaster = shadowCaster;
    }

    /// <summary>
    /// Render temple tiles. At various zoom levels the tile is a different multiple of native pixels, referred to as tileScale.
    /// </summary>
    public async Task RenderTiles<TTile>(IEnumerable<TTile> tilesToRender, int zoomLevel, int nativeZoomLevel, Func<TTile, IntPoint, IRef<IMemoryOwner<Rgba32>>, IRef<IMemoryOwner<short>>?, Task> updateTileFunc, CancellationToken cancellationToken) where TTile : class, ITileToRender
    {
        // Together with the next check, this keeps tileScale at zero or above, which the
        // shift-based slot arithmetic below relies on.
        if (zoomLevel < 0)
        {
            throw new ArgumentException("zoomLevel must be equal or greater than 0", nameof(zoomLevel));
        }
        if (zoomLevel > nativeZoomLevel)
        {
            throw new ArgumentException("zoomLevel must be equal or less than nativeZoomLevel", nameof(zoomLevel));
        }

        var tileScale = nativeZoomLevel - zoomLevel; // Tile scale factor, used to calculate the actual pixel size. E.g.  1 = double size, 2 = quadruple size, etc.

        var tileGroupingFactor = nativeZoomLevel + 2; // To improve locality of reference

        // Tiles whose locations coincide after ScaleBy with the negative exponent tileScale −
        // nativeZoomLevel − 2 share a group; e.g. nativeZoomLevel 4 and zoomLevel 3 give tileScale
        // 1 and exponent −5.
        var grouped = tilesToRender.GroupBy(tile => tile.TileLocation.ScaleBy(tileScale - tileGroupingFactor));

        foreach (var group in grouped) // Process tiles in Z order (Which we achieve by sorting and grouping)
        {
            // Each group gets its own holder arrays and pipeline, and that pipeline is fully
            // drained before the next group starts.
            var orderedTiles = group.OrderBy(x => x.TileLocation.X).ThenBy(x => x.TileLocation.Z).ToArray();

            // Slot layout: tile i owns slots i·4^tileScale onward, row by row in Z, then X.
            using var holders = await CreateHoldersAsync(orderedTiles, tileScale, cancellationToken).ConfigureAwait(false);

            IMemoryOwner<IShadowMapCacheHolder?>? shadowMapHolders = null;
            try
            {
                shadowMapHolders = _shadowMapCache == null ? null : await CreateShadowmapHoldersAsync(orderedTiles, tileScale, holders, cancellationToken).ConfigureAwait(false);

                var nativeTileProcessingActionBlock = CreateNativeTileProcessingActionBlock(tileScale, updateTileFunc);

                // Bounded capacity makes SendAsync wait when the block is full, so only a few
                // entries are preloaded ahead of rendering.
                var chunkPreloadingBlock = new TransformBlock<(IntPoint, TTile, IAsyncChunkCacheHolder, IShadowMapCacheHolder?), (IntPoint, TTile, IAsyncChunkCacheHolder, IShadowMapCacheHolder?)>(async (v) =>
                {
                    try
                    {
                        await v.Item3.PreloadAsync(v.Item2.CancellationToken).ConfigureAwait(false);
                        if (v.Item4 != null)
                        {
                            await v.Item4.PreloadAsync(v.Item2.CancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // A failed preload disposes this entry's holders itself, because the
                        // action block will never receive them. The rethrow faults the block, and
                        // through the link the fault reaches the action block and surfaces from
                        // the awaits in the finally below.
                        try
                        {
                            await v.Item3.DisposeAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            if (v.Item4 != null) await v.Item4.DisposeAsync().ConfigureAwait(false);
                        }
                        throw;
                    }

                    return v;
                }, new ExecutionDataflowBlockOptions()
                {
                    BoundedCapacity = Environment.ProcessorCount,
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                });

                // PropagateCompletion lets completing or faulting the preload block also complete
                // the render block.
                using var link = chunkPreloadingBlock.LinkTo(nativeTileProcessingActionBlock, new DataflowLinkOptions() { PropagateCompletion = true });

                try
                {
                    var resultIndex = 0;

                    for (int i = 0; i < orderedTiles.Length; i++)
                    {
                        var tile = orderedTiles[i];
                        if (tile.CancellationToken.IsCancellationRequested)
                        {
                            // A cancelled tile still consumes its 4^tileScale slots (4 when
                            // tileScale is 1), so later tiles keep indexing their own holders.
                            resultIndex += (1 << tileScale) * (1 << tileScale);
                            continue;
                        }

                        var nativeTilesWithinTileRect = new IntRect(tile.TileLocation, 1, 1).ScaleBy(tileScale);

                        foreach (var nativeTile in nativeTilesWithinTileRect.EnumIntPointsZx())
                        {
                            // The index is taken before the cancellation check, so a tile
                            // cancelled partway through still stays aligned. This sequential
                            // counter must match the offset-based index used when the holders were
                            // filled.
                            var index = resultIndex++;

                            if (tile.CancellationToken.IsCancellationRequested)
                            {
                                continue;
                            }

                            var c = holders.Memory.Span[index];
                            var s = shadowMapHolders?.Memory.Span[index];

                            // If SendAsync returns false or is cancelled, the slots keep their
                            // holders and the outer finally disposes them.
                            try
                            {
                                // Once queued, the holders are owned and released by the pipeline
                                if (await chunkPreloadingBlock.SendAsync((nativeTile, tile, c, s), tile.CancellationToken).ConfigureAwait(false))
                                {
                                    // Clearing the slot stops the cleanup loop from disposing a
                                    // holder the pipeline now owns.
                                    holders.Memory.Span[index] = null!;
                                    if (shadowMapHolders != null) shadowMapHolders.Memory.Span[index] = null!;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }
                    }
                }
                finally
                {
                    try
                    {
                        try
                        {
                            // Completion waits for the preload block to drain and then for the
                            // render block. This way every queued holder is released before the
                            // group's arrays are cleaned up.
                            chunkPreloadingBlock.Complete();
                        }
                        finally
                        {
                            await chunkPreloadingBlock.Completion.ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        await nativeTileProcessingActionBlock.Completion.ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Disposes holders that were never queued: those of tiles cancelled mid-loop,
                // declined sends, or entries left after an exception.
                for (int i = 0; i < holders.Memory.Span.Length; i++)
                {
                    var holder = holders.Memory.Span[i];
                    if (holder != null)
                    {
                        await holder.DisposeAsync().ConfigureAwait(false);
                    }
                }

                if (shadowMapHolders != null)
                {
                    for (int i = 0; i < shadowMapHolders.Memory.Span.Length; i++)
                    {
                        var holder = shadowMapHolders.Memory.Span[i];
                        if (holder != null)
                        {
                            await holder.DisposeAsync().ConfigureAwait(false);
                        }
                    }
                }

                // Drops the references before the using disposes the owner.
                holders.Memory.Span.Clear();
                shadowMapHolders?.Dispose();
            }
        }
    }

    /// <summary>
    /// Acquires chunk-cache holders for every native sub-tile of each non-cancelled tile. For each
    /// sub-tile it computes the world anchor, collects the source chunks visible in a tileSize
    /// square between _minY and _maxY, and holds them in the renderer's chunk cache. The array has
    /// tiles.Length &lt;&lt; (2·tileScale) slots; e.g. 3 tiles at tileScale 1 give 12.
    /// </summary>
    private async Task<IMemoryOwner<IAsyncChunkCacheHolder>> CreateHoldersAsync(ReadOnlyMemory<ITileToRender> tiles, int tileScale, CancellationToken cancellationToken)
    {
        var result = Allocator<IAsyncChunkCacheHolder>.Shared.Allocate(tiles.Length << (tileScale * 2));

        try
        {
            // Starting cleared leaves cancelled tiles' slots null, and every disposal loop skips
            // nulls.
            result.Memory.Span.Clear();

            for (int i = 0; i < tiles.Length; i++)
            {
                var tile = tiles.Span[i];
                if (!tile.CancellationToken.IsCancellationRequested)
                {
                    var nativeTilesWithinTileRect = new IntRect(tile.TileLocation, 1, 1).ScaleBy(tileScale);

                    var resultBase = i << (tileScale * 2);

                    // Each iteration writes a distinct slot, so the parallel writes need no
                    // locking. A failure or cancellation here lands in the catch below.
                    await Parallel.ForEachAsync(nativeTilesWithinTileRect.EnumIntPointsZx(), cancellationToken, async (nativeTile, ct) =>
                    {
                        var world = IsometricTileTools.TileAnchorToWorld(
                            nativeTile.X,
                            nativeTile.Z,
                            _tileSize,
                            false,
                            0,
                            62,
                            0,
                            _renderer.RenderParams);

                        var chunksInView = _renderer.GetSourceChunkPoints(_tileSize, _tileSize, world.Item1, world.Item2, world.Item3, _minY, _maxY);

                        var holder = await _renderer.ChunkCache.HoldAsync((HashSet<ChunkPoint>)chunksInView).ConfigureAwait(false);

                        var offset = nativeTile - tile.TileLocation.ScaleBy(tileScale);
                        // Example: tileScale 2, tile i = 1, offset X = 3, Z = 2 gives 16 + (2 <<
                        // 2) + 3 = 27.
                        var resultIndex = resultBase + (offset.Z << tileScale) + offset.X;

                        result.Memory.Span[resultIndex] = holder;
                    }).ConfigureAwait(false);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Releases every holder acquired so far, along with the array, before rethrowing, so
            // the caller never receives a partly filled result.
            for (int i = 0; i < result.Memory.Span.Length; i++)
            {
                if (result.Memory.Span[i] != null)
                {
                    await result.Memory.Span[i].DisposeAsync().ConfigureAwait(false);
                }
            }

            result.Memory.Span.Clear();
            result.Dispose();

            throw;
        }
    }

    /// <summary>
    /// Uses the same slot layout as CreateHoldersAsync and reads the chunk holder at the same
    /// index. It must therefore run after that method, with the same ordered tiles and tileScale.
    /// It is only called when _shadowMapCache is set.
    /// </summary>
    private async Task<IMemoryOwner<IShadowMapCacheHolder?>> CreateShadowmapHoldersAsync(ReadOnlyMemory<ITileToRender> tiles, int tileScale, IMemoryOwner<IAsyncChunkCacheHolder> holders, CancellationToken cancellationToken)
    {
        var result = Allocator<IShadowMapCacheHolder?>.Shared.Allocate(tiles.Length << (tileScale * 2));

        try
        {
            result.Memory.Span.Clear();

            for (int i = 0; i < tiles.Length; i++)
            {
                var tile = tiles.Span[i];
                if (!tile.CancellationToken.IsCancellationRequested)
                {
                    var nativeTilesWithinTileRect = new IntRect(tile.TileLocation, 1, 1).ScaleBy(tileScale);

                    var resultBase = i << (tileScale * 2);

                    await Parallel.ForEachAsync(nativeTilesWithinTileRect.EnumIntPointsZx(), cancellationToken, async (nativeTile, ct) =>
                    {
                        var offset = nativeTile - tile.TileLocation.ScaleBy(tileScale);
                        var resultIndex = resultBase + (offset.Z << tileScale) + offset.X;

                        // Chunk rectangle, converted to blocks and inflated by the margin, is then
                        // mapped to shadow map tiles of the cache's TileSize.
                        var rectInBlocks = holders.Memory.Span[resultIndex].ChunkRect.ToBlockRect(_worldMetrics).Inflate(SHADOWMAP_MARGIN);

                        var holder = await _shadowMapCache!.HoldShadowMapsAsync(rectInBlocks.ToTileRect(_shadowMapCache.TileSize)).ConfigureAwait(false);

                        result.Memory.Span[resultIndex] = holder;
                    }).ConfigureAwait(false);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Only the shadow map holders are released here; the chunk holders stay with the
            // caller, which disposes them.
            for (int i = 0; i < result.Memory.Span.Length; i++)
            {
                var holder = result.Memory.Span[i];
                if (holder != null)
                {
                    await holder.DisposeAsync().ConfigureAwait(false);
                }
            }

            result.Memory.Span.Clear();
            result.Dispose();

            throw;
        }
    }

    /// <summary>
    /// Builds the render stage. Each entry is drawn into fresh buffers, passed to updateTileFunc,
    /// and its holders are always disposed afterwards, whatever the outcome.
    /// </summary>
    private ActionBlock<(IntPoint, TTile, IAsyncChunkCacheHolder, IShadowMapCacheHolder?)> CreateNativeTileProcessingActionBlock<TTile>(int tileScale, Func<TTile, IntPoint, IRef<IMemoryOwner<Rgba32>>, IRef<IMemoryOwner<short>>?, Task> updateTileFunc) where TTile : class, ITileToRender
    {
        return new ActionBlock<(IntPoint, TTile, IAsyncChunkCacheHolder, IShadowMapCacheHolder?)>(async (actionParams) =>
        {
            (var nativeTile, var tile, var holder, var shadowMapCacheHolder) = actionParams;

            // Cancellation is swallowed so one cancelled tile does not fault the block and stop
            // the others. Any other exception faults it and is rethrown from the Completion
            // awaited in RenderTiles.
            try
            {
                try
                {
                    // Scaling down and back up by tileScale maps the sub-tile to the anchor of the
                    // zoomed tile it belongs to. That anchor's world position is passed to Render
                    // as integers next to the sub-tile's own position.
                    var tileLocation = nativeTile.ScaleBy(-tileScale).ScaleBy(tileScale);
                    var world = IsometricTileTools.TileAnchorToWorld(tileLocation.X, tileLocation.Z, _tileSize, false, 0, 62, 0, _renderer.RenderParams);

                    var world2 = IsometricTileTools.TileAnchorToWorld(nativeTile.X, nativeTile.Z, _tileSize, false, 0, 62, 0, _renderer.RenderParams);

                    // Allocate color buffer sized to the native tile dimensions
                    using var imageBuffer = RefCountable.Create<IMemoryOwner<Rgba32>>(Allocator<Rgba32>.Shared.Allocate(_tileSize * _tileSize));
                    // Color buffer of tileSize² pixels, cleared to fully transparent.
                    var buffer = imageBuffer.Value.Item.Memory;
                    var bufferSpan = buffer.Span;

                    // clear the buffer
                    bufferSpan.Fill(new Rgba32(0, 0, 0, 0));

                    // Height and depth buffers hold three values per pixel, tileSize² · 3 in all.
                    using var heightBuffer = RefCountable.Create<IMemoryOwner<short>>(Allocator<short>.Shared.Allocate(_tileSize * _tileSize * 3));
                    var heightMemory = heightBuffer.Value.Item.Memory;
                    var heightBufferSpan = heightMemory.Span;

                    heightBufferSpan.Fill(short.MaxValue); // Fill with max value to indicate no data, which we can then check against when doing per-block height comparisons

                    using var depthBuffer = Allocator<float>.Shared.Allocate(_tileSize * _tileSize * 3);
                    var depthMemory = depthBuffer.Memory;
                    var depthBufferSpan = depthMemory.Span;

                    depthBufferSpan.Fill(short.MaxValue); // Fill with max value to indicate no data, which we can then check against when doing per-block z comparisons

                    // Null when shadows are disabled; Render then gets a null shadow map.
                    var shadowMap = shadowMapCacheHolder?.GetCompositeShadowMap();

                    try
                    {
                        // Example of the Y clamp: a holder spanning 0..300 with bounds 20..256
                        // renders 20..256.
                        _renderer.Render(bufferSpan, _tileSize, _tileSize, heightBufferSpan, depthBufferSpan, world2.Item1, world2.Item2, world2.Item3,
                            (int)world.Item1, (int)world.Item2, (int)world.Item3, Math.Max(holder.MinY, _minY), Math.Min(holder.MaxY, _maxY), shadowMap?.Item, _shadowCaster,
                            tile.CancellationToken);

                        // The callback receives the color and height buffers as references. The
                        // depth buffer stays local and is released when this delegate ends.
                        await updateTileFunc(tile, nativeTile, imageBuffer.Value, heightBuffer).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Released even when Render or the callback throws.
                        shadowMap?.Dispose();
                    }
                }
                catch (OperationCanceledException)
                {
                    // ignore
                }
            }
            finally
            {
                // Holders are disposed here in every case, since the pipeline took ownership when
                // the entry was accepted.
                await holder.DisposeAsync().ConfigureAwait(false);

                if (shadowMapCacheHolder != null)
                {
                    await shadowMapCacheHolder.DisposeAsync().ConfigureAwait(false);
                }
            }
        }, new ExecutionDataflowBlockOptions()
        {
            BoundedCapacity = Environment.ProcessorCount * 2,
            MaxDegreeOfParallelism = Environment.ProcessorCount * 2 // allow some extra queueing to ensure chunk locality
        });
    }
}
