/*
 * Implements a reference-counted asynchronous cache keyed by location. HoldAsync raises each key's
 * count and returns a holder. PreloadAsync on that holder starts loads for entries that have none
 * and waits for them, after which GetItem reads completed results. Disposing the holder lowers the
 * counts, drops entries that reach zero, cancels their unfinished loads and disposes their values
 * and token sources. _cacheWriteLock serializes count changes and load starts, while waiting and
 * disposal happen outside it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Nito.AsyncEx;
using Peltafen.Geometry;

namespace Peltafen.Core.Cache;

public abstract class AsyncCacheBase<TKey, TValue, THolder> : IAsyncDisposable
    where TKey : IIntPoint
    where THolder : class, IAsyncCacheHolder<TKey, TValue>
{
    /// <summary>
    /// An entry exists while at least one holder references its key.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, Entry> _cache = new();
    /// <summary>
    /// A single-slot semaphore used as an async lock through LockAsync.
    /// </summary>
    private readonly SemaphoreSlim _cacheWriteLock = new(1, 1);

    protected abstract Task<TValue> LoadItemAsync(TKey key, CancellationToken cancellationToken);

    protected abstract THolder CreateHolder(HashSet<TKey> locations);

    public virtual async Task<THolder> HoldAsync(HashSet<TKey> locations)
    {
        using (await _cacheWriteLock.LockAsync().ConfigureAwait(false))
            foreach (var key in locations)
            {
                if (!_cache.TryGetValue(key, out var entry))
                {
                    // New entries start with no load. Loading begins only in PreloadAsync.
                    entry = new Entry();
                    _cache[key] = entry;
                }

                // A key held by two holders has RefCount 2. A HashSet cannot repeat a key within
                // one holder.
                entry.RefCount++;
            }

        return CreateHolder(locations);
    }

    public async ValueTask DisposeAsync()
    {
        // The method releases nothing itself. It throws if any entry is still held.
        if (_cache.Count > 0)
            throw new InvalidOperationException(
                "Cannot dispose cache while items are still held."
            );
    }

    public TValue GetItem(TKey location)
    {
        if (!_cache.TryGetValue(location, out var entry))
            throw new KeyNotFoundException($"Key not found: {location}");

        // Throws until a preload has started the load and the load has finished. Reading Result on
        // a faulted load rethrows its error.
        if (entry.LoadTask?.IsCompleted != true)
            throw new InvalidOperationException($"Key not completed: {location}");

        return entry.LoadTask.Result;
    }

    protected virtual async Task RemoveHolderAsync(AsyncCacheHolder holder)
    {
        //It is CALLER's responsibility to ensure the holder is not used after this point.

        using var pool = new ArrayPoolBufferWriter<Entry>(holder.LocationsToHold.Count);
        try
        {
            using (await _cacheWriteLock.LockAsync().ConfigureAwait(false))
            {
                foreach (var key in holder.LocationsToHold)
                {
                    if (!_cache.TryGetValue(key, out var entry))
                        throw new KeyNotFoundException($"Key not found: {key}");

                    entry.RefCount--;
                    if (entry.RefCount == 0)
                    {
                        // Released entries are collected so that cancellation waits and disposal
                        // run after the lock is freed, without blocking other holders.
                        _cache.Remove(key, out _);
                        pool.Write(entry);
                    }
                }
            }

            for (var i = 0; i < pool.WrittenSpan.Length; i++)
            {
                var entry = pool.WrittenSpan[i];
                if (entry.LoadTask is null)
                    continue;

                // An unfinished load is cancelled and awaited so its value exists before disposal.
                // Its exception is swallowed so the remaining entries are still cleaned up.
                if (!entry.LoadTask.IsCompleted)
                {
                    await entry.CancellationTokenSource!.CancelAsync().ConfigureAwait(false);
                    try
                    {
                        await entry.LoadTask.ConfigureAwait(false);
                    }
                    catch { }
                }

                // Only successful results are disposed. Async disposal is preferred when the value
                // supports both.
                if (entry.LoadTask.IsCompletedSuccessfully)
                {
                    var item = entry.LoadTask.Result;
                    if (item is IAsyncDisposable itemAsyncDisposable)
                        await itemAsyncDisposable.DisposeAsync().ConfigureAwait(false);
                    else if (item is IDisposable itemDisposable)
                        itemDisposable.Dispose();
                }

                entry.CancellationTokenSource?.Dispose();
            }
        }
        finally
        {
            pool.Clear();
        }
    }

    protected virtual async Task PreloadAsync(
        AsyncCacheHolder holder,
        CancellationToken cancellationToken
    )
    {
        //CALLER must ensure multiple calls not to happen at once

        using var tasks = new ArrayPoolBufferWriter<Task>(holder.LocationsToHold.Count);
        try
        {
            using (await _cacheWriteLock.LockAsync().ConfigureAwait(false))
            {
                foreach (var key in holder.LocationsToHold)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!_cache.TryGetValue(key, out var entry))
                        throw new KeyNotFoundException($"Key not found: {key}");

                    // Each entry starts its load once. Later preloads reuse the same task.
                    if (entry.LoadTask is null)
                    {
                        entry.CancellationTokenSource = new CancellationTokenSource();
                        // The load runs on the thread pool with the entry's own token. The
                        // caller's token only stops the wait, and the load itself is cancelled
                        // only when its entry is released.
                        entry.LoadTask = Task.Run(async () =>
                            await LoadItemAsync(key, entry.CancellationTokenSource.Token)
                                .ConfigureAwait(false)
                        );
                    }

                    if (!entry.LoadTask.IsCompleted)
                        tasks.Write(entry.LoadTask);
                }
            }

            // WaitAsync ends the wait on cancellation but leaves the loads running. A failed load
            // surfaces through WhenAll.
            await Task.WhenAll(tasks.WrittenSpan).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            tasks.Clear();
        }
    }

    /// <summary>
    /// LoadTask, CancellationTokenSource and RefCount are written only while _cacheWriteLock is
    /// held.
    /// </summary>
    private class Entry
    {
        public Task<TValue>? LoadTask { get; set; }
        public CancellationTokenSource? CancellationTokenSource { get; set; }

        public int RefCount { get; set; }
    }

    /// <summary>
    /// Represents one claim on a set of keys. Disposing it releases exactly those keys, and reads
    /// and preloads forward to the owning cache.
    /// </summary>
    protected class AsyncCacheHolder : IAsyncCacheHolder<TKey, TValue>, IAsyncDisposable
    {
        protected readonly AsyncCacheBase<TKey, TValue, THolder> Cache;

        public AsyncCacheHolder(
            AsyncCacheBase<TKey, TValue, THolder> cache,
            HashSet<TKey> locationsToHold
        )
        {
            Cache = cache;
            LocationsToHold = locationsToHold;
        }

        public virtual async ValueTask DisposeAsync()
        {
            await Cache.RemoveHolderAsync(this).ConfigureAwait(false);
        }

        public HashSet<TKey> LocationsToHold { get; }

        public TValue GetItem(TKey location)
        {
            return Cache.GetItem(location);
        }

        public virtual Task PreloadAsync(CancellationToken cancellationToken)
        {
            return Cache.PreloadAsync(this, cancellationToken);
        }
    }
}
