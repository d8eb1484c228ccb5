/*
 * Keeps shadow-map tiles loaded for rectangular tile regions, sharing each tile's load task
 * between overlapping regions so a tile loads once while any region holds it. A caller gets a
 * holder from HoldShadowMapsAsync and then calls its PreloadAsync. That fills a row-major array of
 * load tasks, reusing a task from another holder that covers the same tile, and then builds a
 * composite map for the region. Reads hand out clones of the loaded refs. Disposing a holder
 * unregisters it and disposes each tile result that no remaining holder still references, and
 * disposing the cache disposes every holder.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Peltafen.Allocation;
using Peltafen.Common;
using Peltafen.Core.Render.Terrain;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

public class ShadowMapCache : IAsyncDisposable
{
    private bool _isDisposed;
    /// <summary>
    /// Called once per tile that no registered holder already covers, always with
    /// CancellationToken.None, so a started load is never cut short.
    /// </summary>
    private readonly Func<IntPoint, CancellationToken, Task<IRef<IShadowMap>?>> _loadShadowMapAsync;
    public int TileSize { get; }

    /// <summary>
    /// Added to, searched and removed from under _holderLock by the holder methods below.
    /// </summary>
    private readonly List<ShadowMapCacheHolder> _holders = [];
    private readonly AsyncReaderWriterLock _disposeLock = new();
    private readonly AsyncLock _holderLock = new();

    public ShadowMapCache(
        int tileSize,
        WorldMetrics worldMetrics,
        Func<IntPoint, CancellationToken, Task<IRef<IShadowMap>?>> loadShadowMapAsync
    )
    {

        TileSize = tileSize;
        WorldMetrics = worldMetrics;
        _loadShadowMapAsync = loadShadowMapAsync;
    }

    /// <summary>
    /// Only registers the holder; nothing is loaded until the holder's PreloadAsync runs.
    /// </summary>
    public async Task<IShadowMapCacheHolder> HoldShadowMapsAsync(
        IntRect tileRect
    )
    {
        using var _ = await _holderLock.LockAsync().ConfigureAwait(false);
        var holder = new ShadowMapCacheHolder(this, tileRect);
        _holders.Add(holder);
        return holder;
    }

    public async ValueTask DisposeAsync()
    {
        using var _ = await _disposeLock.WriterLockAsync().ConfigureAwait(false);
        // Iterates a copy because each holder's DisposeAsync removes itself from _holders through
        // RemoveHolderAsync.
        foreach (var shadowMapCacheHolder in _holders.ToList())
        {
            await shadowMapCacheHolder.DisposeAsync().ConfigureAwait(false);
        }

        _isDisposed = true;
    }

    [SuppressMessage("ReSharper", "MethodSupportsCancellation")]
    private async Task PreloadAsync(ShadowMapCacheHolder holder, CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally can await every load already started, even when
        // cancellation throws partway through the loop.
        var tasks = new List<Task>();
        try
        {
            using var _ = await _holderLock.LockAsync(cancellationToken).ConfigureAwait(false);
            if (!_holders.Contains(holder))
            {
                throw new InvalidOperationException("Attempting to preload an unregistered holder");
            }

            if (holder.ShadowMapTasks is not null)
            {
                throw new InvalidOperationException("Shadow map holder is already preloaded");
            }

            // One slot per tile; for example, a 3 by 2 rect gets 6 slots.
            holder.ShadowMapTasks = Allocator<Task<IRef<IShadowMap>?>>.Shared.Allocate(
                holder.TileRect.Width * holder.TileRect.Height
            );
            var tasksSpan = holder.ShadowMapTasks.Memory.Span;
            // Cleared because this holder is already in _holders, and the lookup below also
            // queries it, so unfilled slots must read as null.
            tasksSpan.Clear();

            foreach (var tilePoint in holder.TileRect.EnumIntPointsZx())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first holder with a task for this tile supplies it. The same ref is shared,
                // not cloned, and is disposed only when the last holder using it is removed.
                var task = _holders.Select(x => x.GetTask(tilePoint))
                              .FirstOrDefault(x => x is not null)
                           ?? _loadShadowMapAsync(tilePoint, CancellationToken.None);
                // Row-major index. With Left 10, Top 4 and Width 3, tile X 12, Z 5 gives (5-4)*3 +
                // (12-10) = 5.
                var tilePointIndex = (tilePoint.Z - holder.TileRect.Top) * holder.TileRect.Width +
                                     (tilePoint.X - holder.TileRect.Left);

                tasksSpan[tilePointIndex] = task;
                tasks.Add(task);
            }
        }
        finally
        {
            // If any load faulted, its exception surfaces here.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }


    [SuppressMessage("ReSharper", "MethodSupportsCancellation")]
    private async Task RemoveHolderAsync(ShadowMapCacheHolder holder)
    {
        using var _ = await _holderLock.LockAsync().ConfigureAwait(false);
        // Removed first so the sharing check below sees only the other holders.
        if (!_holders.Remove(holder))
            throw new InvalidOperationException("Chunk cache holder is already removed");

        if (holder.ShadowMapTasks is not null)
        {
            foreach (var tilePoint in holder.TileRect.EnumIntPointsZx())
            {
                var task = holder.GetTask(tilePoint);
                if (task is null)
                {
                    continue;
                }

                // Another holder still shares this task, so the result stays alive for it.
                if (_holders.Select(x => x.GetTask(tilePoint)).FirstOrDefault(x => x is not null) is not null)
                {
                    continue;
                }

                if (!task.IsCompleted)
                {
                    // WhenAny waits for completion without rethrowing a fault.
                    await Task.WhenAny(task).ConfigureAwait(false);
                }

                // Faulted or cancelled loads have no result to dispose.
                if (task.Status != TaskStatus.RanToCompletion)
                {
                    continue;
                }

                var refCountable = task.Result;
                refCountable?.Dispose();
            }
        }
    }

    public WorldMetrics WorldMetrics { get; }

    private class ShadowMapCacheHolder : IShadowMapCacheHolder
    {
        /// <summary>
        /// Null until preloaded; row-major over TileRect, as in PreloadAsync.
        /// </summary>
        public IMemoryOwner<Task<IRef<IShadowMap>?>>? ShadowMapTasks;

        public ShadowMapCacheHolder(ShadowMapCache shadowMapCache, IntRect shadowMapsToHold)
        {
            TileRect = shadowMapsToHold;

            _shadowMapCache = shadowMapCache;
        }

        public IntRect TileRect { get; }

        private readonly ShadowMapCache _shadowMapCache;

        /// <summary>
        /// Returns null before preloading or outside the rect, so a holder that is still loading or
        /// does not cover the tile is skipped during sharing lookups.
        /// </summary>
        public Task<IRef<IShadowMap>?>? GetTask(IntPoint tilePoint)
        {
            if (ShadowMapTasks is null)
            {
                return null;
            }

            if (!TileRect.Contains(tilePoint))
            {
                return null;
            }

            var index = (tilePoint.Z - TileRect.Top) * TileRect.Width + (tilePoint.X - TileRect.Left);
            return ShadowMapTasks.Memory.Span[index];
        }

        /// <summary>
        /// Unregisters first so RemoveHolderAsync can still read this holder's tasks before they
        /// are cleared and released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _shadowMapCache.RemoveHolderAsync(this).ConfigureAwait(false);
            _compositeShadowMap?.Dispose();
            ShadowMapTasks?.Memory.Span.Clear();
            ShadowMapTasks?.Dispose();
        }

        /// <summary>
        /// Throws if preloading has not started or the tile's load is unfinished, and returns a
        /// clone rather than the shared ref.
        /// </summary>
        public IRef<IShadowMap>? GetShadowMap(IntPoint tilePoint)
        {
            if (ShadowMapTasks is null)
            {
                throw new InvalidOperationException("Attempt to access a shadow map before loading");
            }

            if (!TileRect.Contains(tilePoint))
            {
                return null;
            }

            var index = (tilePoint.Z - TileRect.Top) * TileRect.Width + (tilePoint.X - TileRect.Left);
            var task = ShadowMapTasks.Memory.Span[index];
            if (task is null)
            {
                return null;
            }

            if (!task.IsCompleted)
            {
                throw new InvalidOperationException("Attempt to access a shadow map before finished loading");
            }

            var refCountable = task.Result;
            return refCountable?.Clone();
        }

        public async Task PreloadAsync(CancellationToken cancellationToken)
        {
            await _shadowMapCache.PreloadAsync(this, cancellationToken).ConfigureAwait(false);
            // Indexed [x, z] from the rect corner, unlike the task array, which is row-major by z.
            var shadowMaps = new IRef<IShadowMap>?[TileRect.Width, TileRect.Height];
            foreach (var tilePoint in TileRect.EnumIntPointsZx())
            {
                // Each entry is a clone from GetShadowMap, handed to the composite.
                shadowMaps[tilePoint.X - TileRect.Left, tilePoint.Z - TileRect.Top] = GetShadowMap(tilePoint);
            }

            // The ??= keeps an existing composite instead of replacing it.
            _compositeShadowMap ??= RefCountable.Create<IShadowMap>(
                new CompositeShadowMap(
                    TileRect,
                    _shadowMapCache.TileSize,
                    shadowMaps,
                    _shadowMapCache.WorldMetrics
                )
            );
        }

        /// <summary>
        /// Set only by PreloadAsync and disposed in DisposeAsync.
        /// </summary>
        private IRef<IShadowMap>? _compositeShadowMap;

        public IRef<IShadowMap>? GetCompositeShadowMap()
        {
            if (!_compositeShadowMap.HasValue)
            {
                // Thrown when PreloadAsync has not completed.
                throw new InvalidOperationException("Attempt to access a composite shadow map before finished loading");
            }

            return _compositeShadowMap.Value.Clone();
        }
    }
}

public interface IShadowMapCacheHolder : IAsyncDisposable
{
    public IntRect TileRect { get; }

    IRef<IShadowMap>? GetShadowMap(IntPoint tilePoint);

    Task PreloadAsync(CancellationToken cancellationToken);

    IRef<IShadowMap>? GetCompositeShadowMap();
}
