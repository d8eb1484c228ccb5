/*
 * The world browser's screen. On initialisation it loads its settings from a JSON file, or creates
 * fresh ones when the file is absent. It then adds a node for each known saves folder that exists
 * and for each folder the user registered. Each node's expansion is mirrored into the settings.
 * Every later change to the expanded or registered folder lists rewrites the file. Adding a folder
 * through the picker registers it and adds its node.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia.Platform.Storage;
using Caliburn.Micro;
using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;
using Peltafen.Level;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaApp.Screens.Browser;

// The world browser: the installed games' saves folders and the folders the user registered, each listing its worlds.
public partial class BrowserViewModel : Screen
{
    private readonly IFactory _factory;

    public BrowserViewModel(IFactory factory)
    {
        _factory = factory;
        DisplayName = "Worlds";
        AddFolderCommand = ReactiveCommand.CreateFromTask(AddFolderAsync);
    }

    /// <summary>
    /// Stored in the same directory as the GUI settings.
    /// </summary>
    public string SettingsPath { get; init; } = Path.Combine(Path.GetDirectoryName(GuiSettings.DefaultPath)!, "browser.json");

    public IBrowserSettings Settings { get; private set; } = null!;

    public ObservableCollection<CollectionBrowserItem> Items { get; } = [];

    [Reactive]
    public partial ReactiveCommand<RxVoid, RxVoid> AddFolderCommand { get; private set; }

    protected override Task OnInitializedAsync(CancellationToken cancellationToken)
    {
        // A missing file means a first run. A fresh settings object is created then, and every
        // folder starts expanded.
        var isNew = !File.Exists(SettingsPath);
        Settings = isNew ? _factory.Create<IBrowserSettings>() : _factory.DeserializeFromJson<IBrowserSettings>(File.ReadAllText(SettingsPath));

        // Null paths are dropped by the Directory.Exists filter below.
        var folders = new List<(string? Path, string Name)> { (JavaInstallation.GetSavesPath(), "Java saves"), (BedrockInstallation.GetSavesPath(), "Bedrock saves") };
        folders.AddRange(BedrockInstallation.GetSavesPaths(false).Select(p => ((string?)p.WorldsPath, $"Bedrock saves ({p.UserAlias})")));
        folders.AddRange(BedrockInstallation.GetSavesPaths(true).Select(p => ((string?)p.WorldsPath, $"Bedrock Preview saves ({p.UserAlias})")));
        folders.Add((HytaleInstallation.GetReleaseSavesPath(), "Hytale saves"));
        folders.Add((HytaleInstallation.GetPreReleaseSavesPath(), "Hytale pre-release saves"));
        // Known saves folders get sort group 0, so they list before registered folders (group 1).
        foreach (var (path, name) in folders.Where(f => Directory.Exists(f.Path)))
            AddFolder(new FolderBrowserItem(path!, name, 0), isNew);
        foreach (var folder in Settings.RegisteredFolders)
            AddFolder(new FolderBrowserItem(folder.PathName, folder.DisplayName, 1), isNew);

        ((INotifyCollectionChanged)Settings.ExpandedFolders).CollectionChanged += (_, _) => SaveSettings();
        ((INotifyCollectionChanged)Settings.RegisteredFolders).CollectionChanged += (_, _) => SaveSettings();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds a folder node and keeps the settings' expanded set matching the node's IsExpanded
    /// state.
    /// </summary>
    private void AddFolder(FolderBrowserItem item, bool expand)
    {
        if (expand && !Settings.ExpandedFolders.Contains(item.Id))
            Settings.ExpandedFolders.Add(item.Id);
        // Restores the expansion saved in the settings, which also triggers the first listing.
        item.IsExpanded = Settings.ExpandedFolders.Contains(item.Id);
        item.WhenAnyValue(x => x.IsExpanded).SubscribePrimitives(expanded =>
        {
            // Updates the expanded set, which triggers a save.
            if (!expanded)
                Settings.ExpandedFolders.Remove(item.Id);
            else if (!Settings.ExpandedFolders.Contains(item.Id))
                Settings.ExpandedFolders.Add(item.Id);
        });
        Items.Add(item);
    }

    private async Task AddFolderAsync()
    {
        var picked = await ShellWindowView.Instance.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Add a folder of worlds" });
        // Does nothing if the picker is cancelled, the folder has no local path, or the folder is
        // already registered.
        if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } path || Settings.RegisteredFolders.Any(f => f.PathName == path))
            return;
        var folder = _factory.Create<IRegisteredFolder>();
        folder.PathName = path;
        folder.DisplayName = Path.GetFileName(path);
        // Adding the folder to the registered list saves the settings.
        Settings.RegisteredFolders.Add(folder);
        // The new folder starts expanded and is listed at once.
        AddFolder(new FolderBrowserItem(path, folder.DisplayName, 1), true);
    }

    private void SaveSettings()
    {
        // Creates the settings directory if needed before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, _factory.SerializeToJson(Settings));
    }
}
