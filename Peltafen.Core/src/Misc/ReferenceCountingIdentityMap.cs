/*
 * Shares one lazily built value per key among the callers of Reference and counts each call. The
 * factory runs inside a Lazy, so callers racing on a new key share one Lazy instead of each
 * building a value.
 */
using System.Collections.Concurrent;

namespace Peltafen.Misc;

public class ReferenceCountingIdentityMap<TKey, TValue> where TKey : notnull
{
    private readonly Func<TKey, CancellationToken, TValue> _factory;
    private readonly ConcurrentDictionary<TKey, (Lazy<TValue> Value, int Count)> _items = new();

    public ReferenceCountingIdentityMap(Func<TKey, CancellationToken, TValue> factory)
    {
        _factory = factory;
    }

    public TValue Reference(TKey key, CancellationToken ctsToken)
    {
        var entry = _items.AddOrUpdate(key,
            k => (new Lazy<TValue>(() => _factory(k, ctsToken)), 1),
            (_, e) => (e.Value, e.Count + 1));
        try
        {
            return entry.Value.Value;
        }
        catch (OperationCanceledException) when (ctsToken.IsCancellationRequested)
        {
            // A cancelled factory leaves its Lazy holding the exception, so while the entry still
            // holds that Lazy it is swapped for one built without a token, keeping the count, and
            // later callers build the value again.
            while (_items.TryGetValue(key, out var current) && ReferenceEquals(current.Value, entry.Value)
                && !_items.TryUpdate(key, (new Lazy<TValue>(() => _factory(key, CancellationToken.None)), current.Count), current))
            {
            }
            throw;
        }
    }
}
