/*
 * Caches the filter's verdict for each item in a concurrent dictionary. Prepare evaluates only
 * items it has not seen before and reports whether any item in the list matched. IsMatch never
 * calls the filter, so an item that no Prepare call has covered reads as false.
 */
using System.Collections.Concurrent;
using CommunityToolkit.HighPerformance;

namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class MatchMap<TItem>
{
    public Func<TItem,bool> _filterFunc;
    
    private readonly ConcurrentDictionary<TItem, bool> _matches = new();
    
    public MatchMap(Func<TItem,bool> filterFunc)
    {
        _filterFunc = filterFunc;
    }

    public bool Prepare(ReadOnlyMemory<TItem> items)
    {
        var gotMatch = false;
        foreach (var item in items.Span.Enumerate())
        {
            if (_matches.TryGetValue(item.Value, out var found))
            {
                gotMatch |= found;
            }
            else
            {
                var match = _filterFunc(item.Value);
                // Two threads that meet the same new item may both call the filter, and TryAdd
                // keeps whichever verdict is stored first.
                _matches.TryAdd(item.Value, match);
                gotMatch |= match;
            }
        }

        return gotMatch;
    }

    public bool IsMatch(TItem blockState)
    {
        // When the item is absent, match stays at its default of false.
        _matches.TryGetValue(blockState, out var match);
        return match && match;
    }
}
