/*
 * Holds cached values for a set of integer-point keys, serves lookups by key, preloads under a
 * cancellation token, and is disposed asynchronously.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Cache;

public interface IAsyncCacheHolder<TKey, TValue> : IAsyncDisposable where TKey : IIntPoint
{
    HashSet<TKey> LocationsToHold { get; }
    TValue GetItem(TKey location);
    Task PreloadAsync(CancellationToken cancellationToken);
}
