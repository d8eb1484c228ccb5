/*
 * World node. Its command sends an open message for the world's path, and expanding it lists the
 * world's dimensions as child nodes.
 */
using DynamicData;
using Material.Icons;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Peltafen.Level.DataSources;

namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

// A Java or Bedrock world (Hytale ones are HytaleLevelBrowserItem): opens as a whole or lists its dimensions.
public partial class LevelBrowserItem : CollectionBrowserItem, IHavePath
{
    public LevelBrowserItem(string path, WorldType worldType)
    {
        Path = path;
        Id = path;
        WorldType = worldType;
        DisplayName = System.IO.Path.GetFileName(path);
        SortKey = DisplayName;
        MaterialIconKind = MaterialIconKind.Earth;
        // Any world type other than Bedrock is labelled Java.
        EditionName = worldType == WorldType.Bedrock ? "Bedrock" : "Java";
        OpenCommand = ReactiveCommand.Create(Open);
        ItemsCache.AddOrUpdate(new LoadingBrowserItem());
    }

    [Reactive]
    public partial System.Windows.Input.ICommand OpenCommand { get; private set; }

    public string Path { get; }

    public WorldType WorldType { get; }

    public string EditionName { get; }

    public void Open()
    {
        // Whatever handles this message on the bus opens the world.
        MessageBus.Current.SendMessage(new OpenLevelMessage { Path = Path });
    }

    public override async Task RefreshItemsAsync()
    {
        // Dimension ids are read from the world at Path.
        var dimensionIds = (await World.EnumDimensionIdsAsync(Path)).ToArray();
        ItemsCache.Edit(cache =>
        {
            // Drops the placeholder and any dimension node whose id is no longer listed.
            cache.Remove(cache.Items.Where(i => i is not HytaleDimensionBrowserItem d || !dimensionIds.Contains(d.DimensionId)).ToArray());
            // Adds a node only for ids with no child keyed by the path, a colon and the id.
            foreach (var id in dimensionIds.Where(id => !cache.Lookup(Path + ":" + id).HasValue))
                cache.AddOrUpdate(new HytaleDimensionBrowserItem(Path, id));
        });
    }
}
