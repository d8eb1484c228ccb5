/*
 * Fills the cache from a caller-supplied loader delegate. Holders are plain AsyncCacheHolder
 * instances, so CreateHolder throws unless THolder accepts that type.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Cache;

public class AsyncCache<TKey, TValue, THolder>(
    Func<TKey, CancellationToken, Task<TValue>> loader
) : AsyncCacheBase<TKey, TValue, THolder>
    where TKey : IIntPoint
    where THolder : class, IAsyncCacheHolder<TKey, TValue>
{
    protected override Task<TValue> LoadItemAsync(TKey key, CancellationToken cancellationToken)
    {
        return loader.Invoke(key, cancellationToken);
    }

    protected override THolder CreateHolder(HashSet<TKey> locations)
    {
        var holder = new AsyncCacheHolder(this, locations) as THolder;
        return holder ?? throw new InvalidOperationException();
    }
}
