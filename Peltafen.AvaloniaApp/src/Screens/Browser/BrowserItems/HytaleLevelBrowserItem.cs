/*
 * Shows a level folder in the browser as an expandable collection whose children are its
 * dimensions. The constructor names the item after the folder, marks it as a Hytale world and puts
 * a loading placeholder in the child cache. RefreshItemsAsync removes the placeholder, reads the
 * dimension ids for the path, then reconciles the cache: it drops children whose id is gone and
 * adds one dimension item for each new id. Opening sends an OpenLevelMessage with only the path.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using Material.Icons;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Peltafen.Level.DataSources;

namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

public partial class HytaleLevelBrowserItem : CollectionBrowserItem, IHavePath
{
    public HytaleLevelBrowserItem(string path)
    {
        Path = path;

        Id = path;
        OpenCommand = ReactiveCommand.Create(Open);
        SortGroup = -1;
        DisplayName = FolderName;
        LevelName = FolderName;
        SortKey = FolderName;

        MaterialIconKind = MaterialIconKind.Earth;

        WorldType = Peltafen.Level.DataSources.WorldType.Hytale;
        try
        {
            EditionName = "HT";
            LevelVersionName = EditionName;

            // This placeholder is the only child until RefreshItemsAsync first removes it.
            ItemsCache.AddOrUpdate(new LoadingBrowserItem());
        }
        catch
        {
        }
    }

    [Reactive]
    public partial System.Windows.Input.ICommand OpenCommand { get; private set; }

    public void Open()
    {
        MessageBus.Current.SendMessage(new OpenLevelMessage { Path = Path });
    }

    public WorldType? WorldType { get; }

    public string LevelVersionName { get; }

    public string EditionName { get; }

    /// <summary>
    /// This is the last path segment, e.g. "saves/MyWorld" gives "MyWorld".
    /// </summary>
    public string FolderName => System.IO.Path.GetFileName(Path);

    public string LevelName { get; }

    public string Path { get; }

    public override async Task RefreshItemsAsync()
    {
        // ToArray takes a snapshot first, so the cache is not changed while it is being
        // enumerated.
        var loaders = ItemsCache.Items.Where(i => i is LoadingBrowserItem).ToArray();
        foreach (var loader in loaders)
        {
            ItemsCache.Remove(loader);
        }

        var dimensionIds = await Peltafen.Level.DataSources.World.EnumDimensionIdsAsync(Path);

        // Cast needs every remaining child to be a dimension item, and that holds only once the
        // placeholders above are removed. Any other child type would throw InvalidCastException.
        var removableItems = ItemsCache.Items.Cast<HytaleDimensionBrowserItem>().Where(item => !dimensionIds.Contains(item.DimensionId));
        foreach (var removableItem in removableItems.ToArray())
        {
            ItemsCache.Remove(removableItem);
        }

        // The cache is checked after the removals, so an item is created only for ids that no
        // existing child already has.
        var newDimensionIds = dimensionIds.Where(s => ItemsCache.Items.Cast<HytaleDimensionBrowserItem>().All(item => item.DimensionId != s));
        foreach (var dimensionId in newDimensionIds)
        {
            ItemsCache.AddOrUpdate(new HytaleDimensionBrowserItem(Path, dimensionId));
        }
    }
}
