/*
 * Browser node whose children live in a cache keyed by Id and are exposed as a sorted list. Each
 * expansion reloads them.
 */
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

// A browser entry with children: they are listed (RefreshItemsAsync) each time it is expanded.
public abstract partial class CollectionBrowserItem : BrowserItem
{
    private readonly ReadOnlyObservableCollection<BrowserItem> _items;

    protected CollectionBrowserItem()
    {
        // Sorts by SortGroup, then by SortKey, and binds the result to Items.
        ItemsCache.Connect()
            .Sort(SortExpressionComparer<BrowserItem>.Ascending(i => i.SortGroup).ThenByAscending(i => i.SortKey))
            .Bind(out _items)
            .SubscribePrimitives();
        // Each change of IsExpanded to true triggers a refresh.
        this.WhenAnyValue(x => x.IsExpanded)
            .Where(expanded => expanded)
            .SubscribePrimitives(async _ => await RefreshItemsAsync());
    }

    /// <summary>
    /// Keyed by Id, so adding an item with an existing Id replaces the old one.
    /// </summary>
    public SourceCache<BrowserItem, string> ItemsCache { get; } = new(i => i.Id);

    public ReadOnlyObservableCollection<BrowserItem> Items => _items;

    [Reactive]
    public partial bool IsExpanded { get; set; }

    public abstract Task RefreshItemsAsync();
}
