/*
 * Caches one disposable value per key and hands out clones of a reference the cache itself keeps.
 * Concurrent GetOrLoadAsync callers for a key share a single load, and TryGetSync only returns a
 * value that is already stored. Each entry has its own semaphore guarding the stored reference and
 * the pending load. Removal succeeds only when no caller waits on a load and no outside reference
 * is alive. After a new load, least-recently-used keys are evicted down to Limit.
 */
using System.Collections.Concurrent;
using Peltafen.Common;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public sealed class AsyncSingletonRefCache<TKey, TValue> : IDisposable
    where TValue : class, IDisposable
    where TKey : notnull
{
    public IRef<TValue>? TryGetSync(TKey key)
    {
        if (!_entries.TryGetValue(key, out var entry))
            return default;

        entry.LastUsedUtc = DateTime.UtcNow;

        // The unlocked check avoids a blocking wait while nothing is stored. It is repeated under
        // the gate because a removal can clear the reference in between.
        if (!entry.CachedRef.HasValue)
            return default;

        entry.Gate.Wait();
        try
        {
            if (!entry.CachedRef.HasValue)
                return default;

            // The cache keeps its own reference, and the caller gets a new clone that it must
            // dispose.
            return entry.CachedRef.Value.Clone();
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    public async Task<IRef<TValue>?> GetOrLoadAsync(
        TKey key,
        Func<TKey, CancellationToken, Task<IRef<TValue>?>> loader,
        CancellationToken cancellationToken = default)
    {
        var entry = _entries.GetOrAdd(key, _ => new Entry());
        entry.LastUsedUtc = DateTime.UtcNow;

        bool loaded = false;

        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        Task<IRef<TValue>?> loadTask;
        try
        {
            if (entry.CachedRef.HasValue)
                return entry.CachedRef.Value.Clone();

            if (entry.LoadTask is not null)
            {
                loadTask = entry.LoadTask;
            }
            else
            {
                // The shared load runs without the caller's token, so one caller cancelling cannot
                // abort a load that others await. Only the wait for the gate honours cancellation.
                entry.LoadTask = LoadAndStoreAsync(entry, key, loader, CancellationToken.None);
                loadTask = entry.LoadTask;
                loaded = true;
            }

            // Counts callers that are about to await the load. TryRemoveAsync refuses while this
            // is above zero, so the entry cannot be evicted before the clone below is taken.
            Interlocked.Increment(ref entry.RemoveGate);
        }
        finally
        {
            entry.Gate.Release();
        }

        var cacheOwnedRef = await loadTask.ConfigureAwait(false);
        var clone = cacheOwnedRef?.Clone();

        Interlocked.Decrement(ref entry.RemoveGate);

        // Only the caller that started the load runs the limit check, not every waiter on it.
        if (loaded)
        {
            await EnforceLimit().ConfigureAwait(false);
        }

        return clone;
    }

    public int Limit { get; set; } = int.MaxValue;

    private async Task EnforceLimit()
    {
        var count = _entries.Count;
        // Example: with Limit 2 and four entries, two passes each try to remove the entry with the
        // oldest LastUsedUtc. A refused removal still counts as a pass.
        while (count > Limit)
        {
            var (key, _) = _entries.MinBy(e => e.Value.LastUsedUtc);
            await TryRemoveAsync(key).ConfigureAwait(false);
            count--;
        }
    }

    public async Task<bool> TryRemoveAsync(TKey key, CancellationToken cancellationToken = default)
    {
        if (!_entries.TryGetValue(key, out var entry))
            return false;

        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            entry.LastUsedUtc = DateTime.UtcNow;

            if (entry.RemoveGate > 0)
            {
                return false;
            }

            if (entry.LoadTask is not null && !entry.LoadTask.IsCompleted)
            {
                return false;
            }

            if (!entry.CachedRef.HasValue)
            {
                _entries.TryRemove(key, out _);
                return true;
            }

            // A count above one means a reference besides the cache's own is still alive.
            if (entry.CachedRef.Value.RefCount > 1)
            {
                return false;
            }

            entry.CachedRef.Value.Dispose();
            entry.CachedRef = default;

            _entries.TryRemove(key, out _);
            return true;
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    private async Task<bool> RemoveRegardlessOfExternalRefsAsync(TKey key, CancellationToken cancellationToken = default)
    {
        if (!_entries.TryGetValue(key, out var entry))
            return false;

        var pendingLoad = entry.LoadTask;
        if (pendingLoad is not null)
        {
            await pendingLoad.ConfigureAwait(false);
        }

        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            entry.CachedRef?.Dispose();
            entry.CachedRef = default;
            entry.LoadTask = null;

            _entries.TryRemove(key, out _);
            return true;
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    /// <summary>
    /// The loader runs outside the gate, and its result is stored under the gate, replacing and
    /// disposing any earlier reference. LoadTask is cleared on both success and failure, so the
    /// next GetOrLoadAsync starts a fresh load.
    /// </summary>
    private async Task<IRef<TValue>?> LoadAndStoreAsync(
        Entry entry,
        TKey key,
        Func<TKey, CancellationToken, Task<IRef<TValue>?>> loader,
        CancellationToken cancellationToken)
    {
        try
        {
            var loaded = await loader(key, cancellationToken).ConfigureAwait(false);
            await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                entry.CachedRef?.Dispose();
                entry.CachedRef = loaded;

                return loaded;
            }
            finally
            {
                entry.LoadTask = null;
                entry.Gate.Release();
            }
        }
        catch
        {
            // No token is used here, so clearing LoadTask cannot be skipped. The exception then
            // reaches every awaiting caller.
            await entry.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                entry.LoadTask = null;
            }
            finally
            {
                entry.Gate.Release();
            }

            throw;
        }
    }

    public void Dispose()
    {
        foreach (var key in _entries.Keys)
        {
            RemoveRegardlessOfExternalRefsAsync(key);
        }
    }

    private readonly ConcurrentDictionary<TKey, Entry> _entries = new();

    public System.Collections.Generic.ICollection<TKey> GetKeys() => _entries.Keys;

    public bool ContainsKey(TKey key) => _entries.ContainsKey(key);

    private sealed class Entry
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        public IRef<TValue>? CachedRef;
        public Task<IRef<TValue>?>? LoadTask;
        public int RemoveGate = 0;
        public DateTime LastUsedUtc = DateTime.UtcNow;
    }
}
