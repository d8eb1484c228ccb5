/*
 * Mirrors an observable source collection into a destination collection, converting each source
 * item with one delegate and mapping destination items back to their source with the other. The
 * constructor subscribes to the source's change events and copies its current items; Dispose
 * unsubscribes. Resets rebuild the destination, while other changes append added items and remove
 * destination entries whose source matches a removed item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Peltafen.AvaloniaApp;

public class CollectionSynchronizer<TSource, TDest> : IDisposable where TSource : class where TDest : class
{
    private readonly ICollection<TSource> _sourceCollection;
    private readonly ICollection<TDest> _destCollection;
    private readonly Func<TDest, TSource> _sourceFromDest;
    private readonly Func<TSource, TDest> _sourceToDest;

    public CollectionSynchronizer(ICollection<TSource> sourceCollection, ICollection<TDest> destCollection,
        Func<TSource, TDest> sourceToDest, Func<TDest, TSource> sourceFromDest)
    {
        _sourceFromDest = sourceFromDest;
        _sourceCollection = sourceCollection;
        _sourceToDest = sourceToDest;
        _destCollection = destCollection;

        ((INotifyCollectionChanged) sourceCollection).CollectionChanged += SourceCollectionOnCollectionChanged;
        foreach (var item in sourceCollection)
        {
            destCollection.Add(_sourceToDest(item));
        }
    }

    public void Dispose()
    {
        if (_sourceCollection != null)
        {
            ((INotifyCollectionChanged) _sourceCollection).CollectionChanged -= SourceCollectionOnCollectionChanged;
        }
    }

    private void SourceCollectionOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset event carries no item lists, so the whole destination is rebuilt from the
        // source.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            _destCollection.Clear();
            foreach (var item in _sourceCollection)
            {
                _destCollection.Add(_sourceToDest(item));
            }
            return;
        }

        if (e.NewItems != null)
        {
            // Added items are always appended at the end; the event's index is not used.
            foreach (var newItem in e.NewItems)
            {
                _destCollection.Add(_sourceToDest((TSource) newItem));
            }
        }

        if (e.OldItems != null)
        {
            foreach (var oldItem in e.OldItems)
            {
                // The object casts make this a reference comparison, and Single throws unless
                // exactly one destination item maps back to the removed item. For a Replace event,
                // the new item is added before the old one is removed.
                _destCollection.Remove(_destCollection.Single(copy => (object) _sourceFromDest(copy) == oldItem));
            }
        }
    }
}
