/*
 * Folder node that lists its subdirectories that are recognised as worlds, making a Hytale node or
 * a Java/Bedrock node for each.
 */
using DynamicData;
using Material.Icons;
using Peltafen.Level.DataSources;

namespace Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;

// A saves folder (Java, Bedrock, Hytale or one the user registered): lists the worlds in it.
public class FolderBrowserItem : CollectionBrowserItem, IHavePath
{
    public FolderBrowserItem(string path, string displayName, int sortGroup)
    {
        Path = path;
        Id = path;
        DisplayName = displayName;
        SortGroup = sortGroup;
        SortKey = displayName;
        MaterialIconKind = MaterialIconKind.Folder;
        // A placeholder child shows until the first refresh.
        ItemsCache.AddOrUpdate(new LoadingBrowserItem());
    }

    public string Path { get; }

    public override async Task RefreshItemsAsync()
    {
        // The disk scan runs off the calling thread. A missing folder yields no worlds.
        var worlds = await Task.Run(() => Directory.Exists(Path)
            ? Directory.EnumerateDirectories(Path).Select(d => (d, World.GetWorldType(d))).Where(w => w.Item2 != null).ToArray()
            : []);
        ItemsCache.Edit(cache =>
        {
            // Removes children whose directory is gone, including the placeholder.
            cache.Remove(cache.Keys.Except(worlds.Select(w => w.d)).ToArray());
            // Adds only worlds not already listed, so existing nodes keep their state.
            foreach (var (dir, type) in worlds.Where(w => !cache.Lookup(w.d).HasValue))
                cache.AddOrUpdate(type == WorldType.Hytale ? new HytaleLevelBrowserItem(dir) : new LevelBrowserItem(dir, type!.Value));
        });
    }
}
