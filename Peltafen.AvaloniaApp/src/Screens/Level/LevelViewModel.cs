/*
 * Opens a world from a path, wraps it in a workspace level, and shows one dimension at a time as a
 * map view model with its top bar and four sidebars. OpenAsync has to run before activation:
 * OnInitializedAsync hands the opened level to the top bar and then follows the top bar's
 * requested dimension. Each change builds a new dimension, map and sidebars before the old map is
 * disposed. Closing tears down the top bar, the sidebars, the subscriptions, the map with its
 * workspace map and dimension, and then the level.
 */
using Caliburn.Micro;
using DynamicModel.Idm;
using Peltafen.AvaloniaApp.Screens.Main;
using Peltafen.AvaloniaApp.Screens.Map;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;
using Peltafen.AvaloniaApp.Screens.Settings;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Level.DataSources;
using Peltafen.Project;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using Serilog;

namespace Peltafen.AvaloniaApp.Screens.Level;

// The screen of an open world: the top bar over the map of one of its dimensions.
public partial class LevelViewModel : Screen
{
    /// <summary>
    /// Holds the subscriptions made in OnInitializedAsync, which are disposed only when the screen
    /// closes.
    /// </summary>
    private readonly MultipleDisposable _disposables = new();
    private readonly IFactory _factory;
    private readonly ILogger _logger = Log.Logger;

    public LevelViewModel(IFactory factory, GuiSettings guiSettings)
    {
        _factory = factory;
        GuiSettings = guiSettings;
        TopBar = new TopBarViewModel(guiSettings);
    }

    public GuiSettings GuiSettings { get; }

    public TopBarViewModel TopBar { get; }

    /// <summary>
    /// Null until OpenAsync succeeds; OpenDimensionAsync and the dimension subscription depend on
    /// it being set.
    /// </summary>
    public WorkspaceLevel? WorkspaceLevel { get; private set; }

    [Reactive]
    public partial MapViewModel? Map { get; private set; }

    /// <summary>
    /// The id of the dimension now shown, set only after its map and sidebars are in place, so a
    /// request for the same id is ignored.
    /// </summary>
    public string? DimensionId { get; private set; }

    // Opens the world at path and shows the given dimension, or its first.
    public async Task OpenAsync(string path, string? dimensionId, IBrowserConductor? browserConductor, CancellationToken cancellationToken = default)
    {
        // A path with no world fails here, before any workspace object is made.
        var world = await World.GetWorldAsync(path, _logger, cancellationToken) ?? throw new InvalidOperationException($"No world in {path}");
        WorkspaceLevel = await WorkspaceLevel.CreateAsync(_factory, world, cancellationToken);
        DisplayName = Path.GetFileName(path);
        // When no dimension id is given, the first one the world lists is opened; a world that
        // lists none makes First throw.
        await OpenDimensionAsync(dimensionId ?? world.EnumDimensionIds().First(), cancellationToken);
        TopBar.BrowserConductor = browserConductor;
    }

    private async Task OpenDimensionAsync(string dimensionId, CancellationToken cancellationToken)
    {
        // OpenAsync sets WorkspaceLevel before calling here, and the dimension subscription
        // returns early while it is null, so the ! holds on both paths.
        var level = WorkspaceLevel!;
        var dimension = new WorkspaceDimension(level, await level.World.GetDimensionAsync(dimensionId, cancellationToken), _logger,
            new RegionChunkProcessorServiceOptions { MaxRegionProcessorCount = GuiSettings.ChunkProcessorCount });
        var workspaceMap = await WorkspaceMap.CreateAsync(dimension, null, EngineFiles.JavaClientJar(GuiSettings), EngineFiles.BedrockVanillaResourcePack(GuiSettings),
            EngineFiles.HytaleAssetsZipFile(GuiSettings), _logger, cancellationToken);
        // The previous map is held aside so that the new map replaces it before the old one is
        // disposed.
        var old = Map;
        Map = new MapViewModel(workspaceMap, GuiSettings, _logger);
        TopBar.MapViewModel = Map;
        await OpenSidebarsAsync(workspaceMap);
        DimensionId = dimensionId;
        await CloseMapAsync(old);
    }

    // the sidebars beside the map, made anew for each map
    [Reactive]
    public partial IReadOnlyList<Screen>? Sidebars { get; private set; }

    /// <summary>
    /// Deactivates and closes the current sidebars. For a non-null map it then resolves four new
    /// sidebars from the container, points each at the map and activates them; passing null only
    /// clears them, which is how closing uses it.
    /// </summary>
    private async Task OpenSidebarsAsync(WorkspaceMap? workspaceMap)
    {
        foreach (var old in Sidebars ?? [])
            await old.DeactivateAsync(true);
        Sidebars = null;
        if (workspaceMap == null)
            return;
        var render = IoC.Get<Map2DRenderSettingsViewModel>();
        var blocks = IoC.Get<BlockListViewModel>();
        var highlights = IoC.Get<HighlightListViewModel>();
        var iso = IoC.Get<MapIsoRenderSettingsViewModel>();
        (render.WorkspaceMap, blocks.WorkspaceMap, highlights.WorkspaceMap, iso.WorkspaceMap) = (workspaceMap, workspaceMap, workspaceMap, workspaceMap);
        // This list sets the order of the sidebars: 2D render settings, isometric settings,
        // blocks, highlights.
        Sidebars = [render, iso, blocks, highlights];
        foreach (var sidebar in Sidebars)
            await sidebar.ActivateAsync();
    }

    /// <summary>
    /// Disposes the map view model first, then its workspace map, then that map's workspace
    /// dimension, each after whatever was built on it.
    /// </summary>
    private static async Task CloseMapAsync(MapViewModel? map)
    {
        if (map == null)
            return;
        await map.DisposeAsync();
        map.WorkspaceMap.Dispose();
        await map.WorkspaceMap.WorkspaceDimension.DisposeAsync();
    }

    protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
    {
        await base.OnInitializedAsync(cancellationToken);
        // OpenAsync has already run at this point, so the top bar receives the opened level before
        // it activates.
        TopBar.WorkspaceLevel = WorkspaceLevel;
        await TopBar.ActivateAsync(cancellationToken);
        // Seeding the request with the current id makes the subscription's first value equal
        // DimensionId, so that value opens nothing.
        TopBar.RequestedDimensionId = DimensionId;
        TopBar.WhenAnyValue(x => x.RequestedDimensionId)
            .SubscribePrimitives(async id =>
            {
                // Ignores a cleared request, the dimension already shown, and any request made
                // before a level is open.
                if (id == null || id == DimensionId || WorkspaceLevel == null)
                    return;
                // A failure while building the new dimension or workspace map is logged and leaves
                // the previous map shown, because Map is replaced only after both are made.
                try
                {
                    await OpenDimensionAsync(id, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Could not open the dimension {Dimension}", id);
                }
            })
            .DisposeWith(_disposables);
        // Each new chunk processor count from the GUI settings is passed to the region chunk
        // processor service as it changes.
        this.WhenAnyValue(x => x.GuiSettings.ChunkProcessorCount)
            .SubscribePrimitives(RegionChunkProcessorService.UpdateOptions)
            .DisposeWith(_disposables);
    }

    protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        await base.OnDeactivateAsync(close, cancellationToken);
        // A plain deactivation keeps everything; only a close tears the screen down.
        if (!close)
            return;
        await TopBar.DeactivateAsync(true, cancellationToken);
        await OpenSidebarsAsync(null);
        // The subscriptions are disposed before the map is closed, so no later dimension request
        // starts a new map during teardown.
        _disposables.Dispose();
        await CloseMapAsync(Map);
        Map = null;
        if (WorkspaceLevel != null)
            await WorkspaceLevel.DisposeAsync();
    }
}
