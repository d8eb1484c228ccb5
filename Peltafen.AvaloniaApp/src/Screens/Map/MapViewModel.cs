/*
 * The view model of one dimension's map. It builds a mixed-projection map zoomable from -4 to 5,
 * stacks the terrain, overlay, grid and navigation layers on it, and starts at the spawn point or
 * at the centre of the region bounds. Terrain tiles come from a disk cache shared by every live
 * map of the same world and dimension; a count is kept so that the last map disposed flushes and
 * closes the cache. Changes to the renderer, slicer, block-filter or highlight settings rebuild
 * the terrain render service and redraw the tiles, and the copy commands describe the
 * right-clicked block from its chunk slice.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using Caliburn.Micro;
using Peltafen.AvaloniaApp.Layers;
using Peltafen.AvaloniaApp.Layers.Terrain;
using Peltafen.AvaloniaApp.TileCache;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Render.Terrain;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Project;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Serilog;

namespace Peltafen.AvaloniaApp.Screens.Map;

// The map of one dimension: its layers, moving and zooming, the shadow choice and the context menu's copy commands.
public partial class MapViewModel : ReactiveObject, IAsyncDisposable
{
    /// <summary>
    /// Pixel size of a tile, used by the tile cache and by the terrain and overlay tile layers.
    /// </summary>
    public const int TileSize = 256;

    private readonly MultipleDisposable _disposables = new();
    private readonly ILogger _logger;

    // the maps of a dimension alive at once (a reopen, a double-click) share its tile cache, whose stores open a tile's file one
    // at a time; the last one closed closes it
    private static readonly Dictionary<string, (ZoomTileCache<PixelMemoryTile<Bgra32>> Cache, int Maps)> SharedTileCaches = new();

    public MapViewModel(WorkspaceMap workspaceMap, GuiSettings guiSettings, ILogger logger)
    {
        WorkspaceMap = workspaceMap;
        GuiSettings = guiSettings;
        _logger = logger;
        // The tile cache is built for this same zoom range.
        Map = new MixedProjectionMap { MinZoomLevel = -4, MaxZoomLevel = 5 };
        Navigation = new NavigationLayer("navigation");
        Grid = new GridLayer("grid", WorldMetrics);
        // CreateLayers runs before the toolbars and commands exist, and its overlay layers
        // subscribe to changes straight away.
        CreateLayers();

        // Without a spawn position, the view starts at the centre of the region bounds, converted
        // to blocks.
        var start = World.Properties.SpawnPosition?.ToPoint() ?? workspaceMap.BoundsRegionRect.ToBlockRect(WorldMetrics).Center.ToPoint();
        Map.ContentLocation = new MapContentLocation(start, 0);
        ZoomToolbar = new ZoomToolbarViewModel(this);
        ScrollBackToolbar = new ScrollBackToolbarViewModel(this);

        MoveByCommand = ReactiveCommand.Create<string>(MoveBy);
        ZoomInCommand = ReactiveCommand.Create(() => ZoomBy(1));
        ZoomOutCommand = ReactiveCommand.Create(() => ZoomBy(-1));
        // Zooming by minus the current level returns to level 0; at zoom 3, for example, this
        // zooms by -3.
        ZoomNoneCommand = ReactiveCommand.Create(() => ZoomBy(-Map.ZoomLevel));
        ToggleGridCommand = ReactiveCommand.Create(() => { GuiSettings.ShowGrid = !GuiSettings.ShowGrid; });
        // Each copy command reads the last right-clicked location through CopyAsync.
        CopyClickLocationAsTpXyzCommand = ReactiveCommand.CreateFromTask(() => CopyAsync(GetTpCommandAsync));
        CopyClickBlockNameCommand = ReactiveCommand.CreateFromTask(() => CopyAsync(b => GetBlockTextAsync(b, false)));
        CopyClickBlockStateNameCommand = ReactiveCommand.CreateFromTask(() => CopyAsync(b => GetBlockTextAsync(b, true)));
        CopyClickBiomeNameCommand = ReactiveCommand.CreateFromTask(() => CopyAsync(GetBiomeNameAsync));
        CopyRegionFileNameCommand = ReactiveCommand.CreateFromTask(() => CopyAsync(b => Task.FromResult(GetRegionFileName(b))));

        this.WhenAnyValue(x => x.GuiSettings.ShowGrid).SubscribePrimitives(v => Grid.IsVisible = v).DisposeWith(_disposables);
        // IsSlicerToolbarVisible only reads through to the GUI settings, so a change there is
        // raised again here for bindings.
        this.WhenAnyValue(x => x.GuiSettings.IsSlicerToolbarVisible).SubscribePrimitives(_ => this.RaisePropertyChanged(nameof(IsSlicerToolbarVisible))).DisposeWith(_disposables);
        // These handlers are removed again in DisposeAsync.
        foreach (var settings in WatchedSettings)
            settings.PropertyChanged += SettingsChanged;
    }

    public WorkspaceMap WorkspaceMap { get; }

    public GuiSettings GuiSettings { get; }

    public IWorld World => WorkspaceMap.World;

    public WorldMetrics WorldMetrics => World.WorldMetrics;

    public Peltafen.AvaloniaControls.Map.Model.Map Map { get; }

    public NavigationLayer Navigation { get; }

    public GridLayer Grid { get; }

    public RenderImageTileLayer TerrainLayer { get; private set; } = null!;

    public ZoomTileCache<PixelMemoryTile<Bgra32>> TileCache { get; private set; } = null!;

    public ZoomToolbarViewModel ZoomToolbar { get; }

    public ScrollBackToolbarViewModel ScrollBackToolbar { get; }

    public bool IsSlicerToolbarVisible => GuiSettings.IsSlicerToolbarVisible;

    public ReactiveCommand<string, RxVoid> MoveByCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ZoomInCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ZoomOutCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ZoomNoneCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ToggleGridCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CopyClickLocationAsTpXyzCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CopyClickBlockNameCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CopyClickBlockStateNameCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CopyClickBiomeNameCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CopyRegionFileNameCommand { get; }

    // The layers from bottom to top; the further layers (slime, cubiomes, world border, markers, selection,
    // debug, isometric) are added between the terrain and the grid.
    private void CreateLayers()
    {
        // The root path and the dimension id are joined with "|", hashed with SHA-256, and the
        // first 16 hex characters are kept, so the same world and dimension give the same cache
        // folder.
        var folder = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{World.RootPath}|{WorkspaceMap.WorkspaceDimension.WorldDimension.DimensionId}")))[..16];
        lock (SharedTileCaches)
        {
            // A missing key yields a null cache and a count of 0, so the first map creates the
            // cache and records a count of 1.
            var (cache, maps) = SharedTileCaches.GetValueOrDefault(folder);
            // The cache stores PNG files under the temp folder in Peltafen/tiles/<hash>, with zoom
            // limits that match the map.
            TileCache = cache ?? new ZoomTileCache<PixelMemoryTile<Bgra32>>(Map.MinZoomLevel, Map.MaxZoomLevel, TileSize,
                new ImageSharpPixelMemorySerializer(PngFormat.Instance), Path.Combine(Path.GetTempPath(), "Peltafen", "tiles", folder), ".png");
            SharedTileCaches[folder] = (TileCache, maps + 1);
        }
        // The renderer carries the map's version hash; SettingsChanged later replaces both the
        // render service and the hash.
        var renderer = new TerrainImageTileRenderer(WorkspaceMap.WorkspaceDimension.WorldDimension, WorkspaceMap.CreateTerrainRenderService(),
            WorldMetrics, TileCache, _logger) { VersionHash = WorkspaceMap.GetVersionHash() };
        TerrainLayer = new RenderImageTileLayer("terrain", TileSize, renderer, null!, caching: true);

        // Terrain is added first so that it lies beneath every other layer; the isometric layer
        // later inserts itself directly above it.
        Map.Layers.Add(TerrainLayer);
        CreateOverlayLayers();
        Map.Layers.Add(Grid);
        Map.Layers.Add(Navigation);
    }

    private IRendererSettings RendererSettings => WorkspaceMap.Settings!.RendererSettings;

    /// <summary>
    /// Built anew on each read; the casts assume each settings object raises property changes.
    /// </summary>
    private IEnumerable<INotifyPropertyChanged> WatchedSettings =>
        [(INotifyPropertyChanged)RendererSettings, (INotifyPropertyChanged)WorkspaceMap.Settings!.SlicerSettings, (INotifyPropertyChanged)WorkspaceMap.Settings.BlockFilterSettings,
         (INotifyPropertyChanged)WorkspaceMap.Settings.HighlightSettings];

    // The render service takes the settings when made: a new one draws the tiles anew.
    private async void SettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The shadow choice properties read the renderer settings, so they are raised again on any
        // watched change.
        foreach (var name in new[] { nameof(NoShadow), nameof(HeightmapShadow), nameof(BlockmapShadow), nameof(BlockmapOpacityShadow), nameof(IsShadowActive) })
            this.RaisePropertyChanged(name);
        // Because the handler is async void, it catches its own errors, so a failed reload is
        // logged instead of escaping.
        try
        {
            // The stylesheets are reloaded before the new render service and version hash are
            // taken.
            await WorkspaceMap.ReloadStylesheetsAsync(CancellationToken.None);
            var renderer = (TerrainImageTileRenderer)TerrainLayer.Renderer;
            renderer.TerrainRendererService = WorkspaceMap.CreateTerrainRenderService();
            renderer.VersionHash = WorkspaceMap.GetVersionHash();
            TerrainLayer.RefreshTiles();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Could not apply the map settings: {Message}", ex.Message);
        }
    }

    // the 2D shadows: none, or one shadow mode
    private bool IsShadowMode(ShadowMode mode) => RendererSettings.Shadows == true && (RendererSettings.ShadowMode ?? TerrainRendererOptions.Default.ShadowMode) == mode;

    /// <summary>
    /// SetShadowMode(null) keeps the stored mode and turns Shadows off; SetShadowMode(Heightmap)
    /// stores Heightmap and turns Shadows on.
    /// </summary>
    private void SetShadowMode(ShadowMode? mode)
    {
        RendererSettings.ShadowMode = mode ?? RendererSettings.ShadowMode;
        RendererSettings.Shadows = mode != null;
    }

    /// <summary>
    /// These work like radio buttons: setting one to true picks its mode and setting false is
    /// ignored. With shadows on and no stored mode, the renderer's default mode counts as chosen.
    /// </summary>
    public bool NoShadow { get => RendererSettings.Shadows != true; set { if (value) SetShadowMode(null); } }
    public bool HeightmapShadow { get => IsShadowMode(ShadowMode.Heightmap); set { if (value) SetShadowMode(ShadowMode.Heightmap); } }
    public bool BlockmapShadow { get => IsShadowMode(ShadowMode.Blockmap); set { if (value) SetShadowMode(ShadowMode.Blockmap); } }
    public bool BlockmapOpacityShadow { get => IsShadowMode(ShadowMode.BlockmapWithOpacity); set { if (value) SetShadowMode(ShadowMode.BlockmapWithOpacity); } }

    public bool IsoUseShadow
    {
        // A null setting counts as no isometric shadows.
        get => WorkspaceMap.Settings!.IsometricSettings.UseShadows == true;
        set
        {
            WorkspaceMap.Settings!.IsometricSettings.UseShadows = value;
            // Raised by hand, because the setter writes straight to the isometric settings, which
            // SettingsChanged does not watch.
            this.RaisePropertyChanged();
            this.RaisePropertyChanged(nameof(IsShadowActive));
        }
    }

    /// <summary>
    /// True when either the 2D view or the isometric view draws shadows.
    /// </summary>
    public bool IsShadowActive => !NoShadow || IsoUseShadow;

    // Moves the view's centre to the block, gliding over the given milliseconds.
    public void MoveToBlock(Point blockPoint, int milliseconds)
    {
        Navigation.GoToBlockLocation(blockPoint, TimeSpan.FromMilliseconds(milliseconds));
    }

    // "dx,dz" in blocks
    private void MoveBy(string delta)
    {
        // For example, "16,-16" shifts the location by 16 and -16 at the current zoom; a missing
        // or non-integer part throws.
        var parts = delta.Split(',');
        Map.ContentLocation = new MapContentLocation(Map.ContentLocation.Location + new Vector(int.Parse(parts[0]), int.Parse(parts[1])), Map.ZoomLevel);
    }

    private void ZoomBy(int steps)
    {
        // The zoom changes while the location is kept, and no clamping to the -4 to 5 range
        // happens here.
        Map.ContentLocation = new MapContentLocation(Map.ContentLocation.Location, Map.ZoomLevel + steps);
    }

    public void FocusMap()
    {
        // Finds, among the shell window's visuals, the map view whose data context is this model;
        // with no window or no such view, it does nothing.
        ShellWindowView.Instance?.GetVisualDescendants().OfType<MapView>().FirstOrDefault(v => v.DataContext == this)?.FocusMap();
    }

    private async Task CopyAsync(Func<BlockPoint, Task<string?>> getText)
    {
        // Nothing is copied when there has been no right-click or when the lookup yields null.
        if (Map.RightClickContentLocation is not { } location || await getText(location.ToBlockPoint()) is not { } text)
            return;
        await IoC.Get<IClipboard>().SetTextAsync(text);
    }

    private async Task<Peltafen.Core.Tiles.Terrain.Db.TerrainDbBlock?> GetTopBlockAsync(BlockPoint block)
    {
        // Only the first block listed for that column is used, and it is read before the slice is
        // disposed.
        using var slice = await WorkspaceMap.FocusInfoProvider.GetChunkSliceAsync(block.ToChunkPoint(WorldMetrics), CancellationToken.None);
        return slice?.Item.SliceTile.GetBlocksRecycling(block).FirstOrDefault();
    }

    public async Task<string?> GetTpCommandAsync(BlockPoint block)
    {
        using var slice = await WorkspaceMap.FocusInfoProvider.GetChunkSliceAsync(block.ToChunkPoint(WorldMetrics), CancellationToken.None);
        // For example, for block (10, -5) with its top at y 63, this gives "/tp 10 64 -5", one
        // above the top block.
        return slice?.Item.SliceTile.GetTopY(block) is { } y ? $"/tp {block.X} {y + 1} {block.Z}" : null;
    }

    public async Task<string?> GetBlockTextAsync(BlockPoint block, bool withState)
    {
        // Gives null when there is no block or the block has no state index.
        if (await GetTopBlockAsync(block) is not { BlockState: { } index })
            return null;
        var state = World.Registry.BlockRegistry.GetBlockState(index);
        // For example, a state with facing=north and lit=true gives name[facing=north,lit=true]
        // when withState is set; without properties or without withState, it gives the block name
        // alone.
        return !withState || state.PropertiesList.Count == 0
            ? state.Block.Name
            : $"{state.Block.Name}[{string.Join(",", state.PropertiesList.Select(p => $"{p.Key.Name}={p.Value.Name}"))}]";
    }

    /// <summary>
    /// Looks up the biome of the same first block in the world's biome registry.
    /// </summary>
    public async Task<string?> GetBiomeNameAsync(BlockPoint block) =>
        await GetTopBlockAsync(block) is { Biome: { } biome } ? World.Registry.BiomeRegistry.GetBiome(biome).Name : null;

    /// <summary>
    /// Only a Java-style region provider gives a file name; any other provider yields null.
    /// </summary>
    public string? GetRegionFileName(BlockPoint block) =>
        (WorkspaceMap.WorkspaceDimension.WorldDimension.Regions as IJavaRegionProvider<IWorldRegion>)?.GetRegionFileName(block.ToRegionPoint(WorldMetrics));

    // ends when the tile cache has written its tiles' information and closed
    public async ValueTask DisposeAsync()
    {
        // Unhooks from the same settings objects the constructor hooked.
        foreach (var settings in WatchedSettings)
            settings.PropertyChanged -= SettingsChanged;
        _disposables.Dispose();
        Map.Dispose();
        // The map and the terrain layer are disposed before this map's share of the cache is
        // released.
        await TerrainLayer.DisposeAsync();
        lock (SharedTileCaches)
        {
            // The key is the cache folder's name, the same hash CreateLayers used to build it.
            var folder = Path.GetFileName(TileCache.RootPath);
            var maps = SharedTileCaches[folder].Maps - 1;
            // Other maps of this dimension still use the cache, so only the count drops and the
            // cache stays open.
            if (maps > 0)
            {
                SharedTileCaches[folder] = (SharedTileCaches[folder].Cache, maps);
                return;
            }
            SharedTileCaches.Remove(folder);
        }
        // The last map flushes the metadata of each tile store before closing; stores of any other
        // type are skipped.
        foreach (var store in TileCache.TileStores.Values.OfType<Peltafen.Core.Tiles.TileStore<PixelMemoryTile<Bgra32>>>())
            await store.FlushMetadata();
        // waits for the tile saves under way, whatever their end: a cancelled or failed one has nothing to keep, and its renderer had it
        await TileCache.CloseAsync().ContinueWith(_ => { }, TaskScheduler.Default);
    }
}
