/*
 * Shares tile shadow maps between overlapping holders. A caller registers a holder for a tile
 * rectangle, preloads it, reads single maps or the composite, then disposes it. Preloading fills
 * one load task per tile, reusing a task already held by any registered holder and otherwise
 * starting a new load, so overlapping rectangles load each tile once. Removing a holder disposes
 * only the loaded references that no remaining holder still has a task for. Registration,
 * preloading and removal all run under _holderLock.
 */
using Nito.AsyncEx;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Allocation;
using Peltafen.Common;
using Peltafen.Geometry;

namespace Peltafen.Core.Shadows
{
    public class ShadowMapCache : IAsyncDisposable
    {
        bool _isDisposed;
        public int TileSize { get; }
        public WorldMetrics WorldMetrics { get; }

        /// <summary>
        /// Loads a single tile; the result may be null for a tile without a map.
        /// </summary>
        readonly Func<IntPoint, CancellationToken, Task<IRef<IShadowMap>?>> _loadShadowMapAsync;
        readonly List<ShadowMapCacheHolder> _holders = [];
        readonly AsyncReaderWriterLock _disposeLock = new();
        readonly AsyncLock _holderLock = new();

        public ShadowMapCache(int tileSize, WorldMetrics worldMetrics, Func<IntPoint, CancellationToken, Task<IRef<IShadowMap>?>> loadShadowMapAsync)
        {
            TileSize = tileSize;
            WorldMetrics = worldMetrics;
            this._loadShadowMapAsync = loadShadowMapAsync;
        }

        public async Task<IShadowMapCacheHolder> HoldShadowMapsAsync(IntRect tileRect)
        {
            // The new holder has no tasks until it is preloaded, so it adds nothing to sharing
            // yet.
            using (await _holderLock.LockAsync().ConfigureAwait(false))
            {
                var newShadowMapCacheHolder = new ShadowMapCacheHolder(this, tileRect);
                _holders.Add(newShadowMapCacheHolder);
                return newShadowMapCacheHolder;
            }
        }

        public async ValueTask DisposeAsync()
        {
            using var _ = await _disposeLock.WriterLockAsync().ConfigureAwait(false);
            
            // The list is snapshotted because each holder's disposal removes that holder from
            // _holders through RemoveHolderAsync.
            foreach (var holder in _holders.ToList())
            {
                await holder.DisposeAsync().ConfigureAwait(false);
            }
            
            _isDisposed = true;
        }

        async Task PreloadAsync(ShadowMapCacheHolder holder, CancellationToken cancellationToken)
        {
            var loadTasks = new List<Task>();
            try
            {
                using (await _holderLock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (!_holders.Contains(holder))
                        throw new InvalidOperationException("Attempting to preload an unregistered holder");

                    if (holder.ShadowMapTasks != null)
                        throw new InvalidOperationException("Shadow map holder is already preloaded");

                    // One slot per tile: a 3 by 2 rectangle allocates 6.
                    holder.ShadowMapTasks = Allocator<Task<IRef<IShadowMap>?>>.Shared.Allocate(holder.TileRect.Width * holder.TileRect.Height);

                    var tasks = holder.ShadowMapTasks.Memory.Span;
                    // Every slot starts null, so slots not reached after a cancellation read as
                    // tiles without a task.
                    tasks.Clear();

                    foreach (var tilePoint in EnumerationExtensions.EnumIntPointsZx(holder.TileRect))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Reuses the same task, and so the same reference, from any holder already
                        // covering this tile; only uncovered tiles start a new load.
                        var task = _holders.Select(x => x.GetTask(tilePoint)).FirstOrDefault(x => x != null) ??
                                   _loadShadowMapAsync(tilePoint, cancellationToken);
                        // Row-major with z as the row: for Left 10, Top 20 and Width 3, tile (12,
                        // 21) lands at (1 * 3) + 2 = 5.
                        tasks[((tilePoint.Z - holder.TileRect.Top) * holder.TileRect.Width) + (tilePoint.X - holder.TileRect.Left)] = task;
                        loadTasks.Add(task);
                    }
                }
            }
            finally
            {
                // Runs after the lock is released, so other holders are not blocked while loads
                // finish. It also waits for loads already started when cancellation or an error
                // cut the loop short, and rethrows a failed load.
                await Task.WhenAll(loadTasks).ConfigureAwait(false);
            }
        }

        async Task RemoveHolderAsync(ShadowMapCacheHolder holder)
        {
            using (await _holderLock.LockAsync().ConfigureAwait(false))
            {
                // The holder is removed first so the sharing check below sees only the remaining
                // holders.
                if (!_holders.Remove(holder))
                    throw new InvalidOperationException("Chunk cache holder is already removed");

                if (holder.ShadowMapTasks != null)
                {
                    foreach (var tilePoint in EnumerationExtensions.EnumIntPointsZx(holder.TileRect))
                    {
                        var task = holder.GetTask(tilePoint);
                        if (task == null)
                            continue;

                        // Another holder still holds this tile's task and therefore owns its
                        // reference.
                        if (_holders.Select(x => x.GetTask(tilePoint)).FirstOrDefault(x => x != null) != null)
                            continue;

                        // WhenAny does not throw for a faulted or canceled task, so only a
                        // successful load is disposed.
                        if (!task.IsCompleted)
                            await Task.WhenAny(task).ConfigureAwait(false);

                        if (task.Status == TaskStatus.RanToCompletion)
                            task.Result?.Dispose();
                    }
                }
            }
        }

        class ShadowMapCacheHolder : IShadowMapCacheHolder, IAsyncDisposable
        {
            public ShadowMapCacheHolder(ShadowMapCache shadowMapCache, IntRect tileRect)
            {
                TileRect = tileRect;
                _shadowMapCache = shadowMapCache;
            }

            public IntRect TileRect { get; }
            /// <summary>
            /// Slot array filled by ShadowMapCache.PreloadAsync; null until the holder is
            /// preloaded.
            /// </summary>
            public IMemoryOwner<Task<IRef<IShadowMap>?>>? ShadowMapTasks;
            readonly ShadowMapCache _shadowMapCache;
            IRef<IShadowMap>? _compositeShadowMap;

            public Task<IRef<IShadowMap>?>? GetTask(IntPoint tilePoint)
            {
                if (ShadowMapTasks == null)
                    return null;

                // Tiles outside this rectangle and holders not yet preloaded both return null,
                // which the sharing lookups treat as not held.
                if (!TileRect.Contains(tilePoint))
                    return null;

                var memoryIndex = ((tilePoint.Z - TileRect.Top) * TileRect.Width) + (tilePoint.X - TileRect.Left);
                return ShadowMapTasks.Memory.Span[memoryIndex];
            }

            public async ValueTask DisposeAsync()
            {
                // The cache removes this holder and disposes its unshared references before the
                // slots are cleared and released.
                await _shadowMapCache.RemoveHolderAsync(this).ConfigureAwait(false);
                _compositeShadowMap?.Dispose();
                ShadowMapTasks?.Memory.Span.Clear();
                ShadowMapTasks?.Dispose();
            }

            public IRef<IShadowMap>? GetShadowMap(IntPoint tilePoint)
            {
                if (ShadowMapTasks == null)
                    throw new InvalidOperationException("Attempt to access a shadow map before loading");

                if (!TileRect.Contains(tilePoint))
                    return null;

                var memoryIndex = ((tilePoint.Z - TileRect.Top) * TileRect.Width) + (tilePoint.X - TileRect.Left);
                var task = ShadowMapTasks.Memory.Span[memoryIndex];

                if (task == null)
                    return null;

                if (!task.IsCompleted)
                    throw new InvalidOperationException("Attempt to access a shadow map before finished loading");
                
                var shadowMapRef = task.Result;
                // Returns a clone, so the caller gets a separate reference; a faulted load
                // rethrows here through Result.
                return shadowMapRef?.Clone();
            }

            public async Task PreloadAsync(CancellationToken cancellationToken)
            {
                /*
                 * Preload the shadowmaps, this will set the tasks to the memory owner
                 */
                await _shadowMapCache.PreloadAsync(this, cancellationToken).ConfigureAwait(false);

                // Indexed [x - Left, z - Top], the layout CompositeShadowMap expects.
                var shadowMapRefs = new IRef<IShadowMap>?[TileRect.Width, TileRect.Height];
                foreach (var tilePoint in TileRect.EnumIntPointsZx())
                {
                    shadowMapRefs[tilePoint.X - TileRect.Left, tilePoint.Z - TileRect.Top] = GetShadowMap(tilePoint);
                }

                _compositeShadowMap ??= RefCountable.Create<IShadowMap>(new CompositeShadowMap(TileRect, _shadowMapCache.TileSize, shadowMapRefs,
                    _shadowMapCache.WorldMetrics));
            }

            public IRef<IShadowMap>? GetCompositeShadowMap()
            {
                // Empty until PreloadAsync finishes; each call returns a fresh clone.
                if (!_compositeShadowMap.HasValue)
                    throw new InvalidOperationException("Attempt to access a composite shadow map before finished loading");

                return _compositeShadowMap.Value.Clone();
            }
        }
    }
}
