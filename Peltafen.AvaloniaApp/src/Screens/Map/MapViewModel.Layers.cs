/*
 * Builds the map's overlay layers above the terrain and keeps their visibility in step with the
 * view model's toggles, the GUI settings and the zoom. Any change to this object, the map or the
 * GUI settings recomputes visibility. The isometric layer exists only while isometric use is on,
 * is rebuilt on every change to the isometric settings, and sits directly above the terrain.
 * Within that layer's zoom range the map counts as isometric, which hides the terrain and the flat
 * overlays.
 */
using Caliburn.Micro;
using Peltafen.AvaloniaApp.Layers;
using Peltafen.AvaloniaApp.Layers.Cubiomes;
using Peltafen.AvaloniaApp.Layers.DebugInfo;
using Peltafen.AvaloniaApp.Layers.Isometric;
using Peltafen.AvaloniaApp.Layers.Selection;
using Peltafen.AvaloniaApp.Layers.Slime;
using Peltafen.AvaloniaApp.Layers.WorldBorder;
using Peltafen.AvaloniaApp.Services;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Level.DataSources;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaApp.Screens.Map;

// The overlay layers and their toggles: each layer shows while its toggle is on and, for the 2D ones,
// while the map is not isometric.
public partial class MapViewModel
{
    /// <summary>
    /// Set once by CreateOverlayLayers during construction and null before that.
    /// </summary>
    public RenderImageTileLayer SlimeChunkLayer { get; private set; } = null!;
    public RenderImageTileLayer SeedBiomeLayer { get; private set; } = null!;
    public WorldBorderLayer WorldBorderLayer { get; private set; } = null!;
    public MarkerTileLayer EntitiesLayer { get; private set; } = null!;
    public MarkerTileLayer PlayersLayer { get; private set; } = null!;
    public MarkersLayer LocalPlayerLayer { get; private set; } = null!;
    public MarkersLayer SpawnLayer { get; private set; } = null!;
    public MarkersLayer WarpsLayer { get; private set; } = null!;
    public SelectionLayer SelectionLayer { get; private set; } = null!;
    public SingleSelectionLayer SingleSelectionLayer { get; private set; } = null!;
    public DebugLayer DebugLayer { get; private set; } = null!;
    public RulerLayer RulerLayer { get; private set; } = null!;

    /// <summary>
    /// Null unless isometric use is on; replaced whenever the isometric settings change.
    /// </summary>
    [Reactive] public partial IsoImageTileLayer? IsoLayer { get; private set; }
    [Reactive] public partial bool ShowSlimeChunks { get; set; }
    [Reactive] public partial bool ShowSeedBiomes { get; set; }
    /// <summary>
    /// Of the four toggles, only the world border starts on.
    /// </summary>
    [Reactive] public partial bool ShowWorldBorder { get; set; } = true;
    [Reactive] public partial bool ShowDebug { get; set; }
    /// <summary>
    /// True only while an isometric layer exists and the zoom lies within its range;
    /// UpdateOverlayVisibility sets it.
    /// </summary>
    [Reactive] public partial bool IsIsometric { get; private set; }

    private Core.Model.Workspaces.IIsometricSettings IsoSettings => WorkspaceMap.Settings!.IsometricSettings;

    public bool UseIsometric
    {
        // A null setting counts as off.
        get => IsoSettings.UseIsometric == true;
        set => IsoSettings.UseIsometric = value;
    }

    private void CreateOverlayLayers()
    {
        var dimension = WorkspaceMap.WorkspaceDimension;
        var images = IoC.Get<MarkerImageProvider>();
        // A world with no recorded seed uses 0.
        var seed = (ulong)(World.Properties.RandomSeed ?? 0);
        SlimeChunkLayer = new RenderImageTileLayer("slime", TileSize, new SlimeChunkImageTileRenderer(World.Type, seed, _logger), null!);
        // Requires both the level engine and the map engine to be present on the workspace map.
        SeedBiomeLayer = new RenderImageTileLayer("cubiomes", TileSize, new CubiomesImageTileRenderer(World, dimension.WorldDimension,
            WorkspaceMap.LevelEngine!.CubiomesIds, WorkspaceMap.MapEngine!.BiomeColorProvider, _logger), null!);
        WorldBorderLayer = new WorldBorderLayer("worldborder", World);
        EntitiesLayer = new MarkerTileLayer("entities", TileSize, key => new EntityMarkersTile(key, TileSize, dimension, images));
        PlayersLayer = new MarkerTileLayer("players", TileSize, key => new PlayersMarkerTile(key, TileSize, dimension, images));
        LocalPlayerLayer = MarkersLayer.CreateLocalPlayer("localplayer", World, dimension.WorldDimension, images);
        SpawnLayer = MarkersLayer.CreateSpawn("spawn", World, dimension.WorldDimension, images);
        WarpsLayer = MarkersLayer.CreateWarps("warps", World, dimension.WorldDimension, images);
        // Selection and ruler start hidden, and UpdateOverlayVisibility changes neither of them,
        // nor the single selection.
        SelectionLayer = new SelectionLayer("selection", WorldMetrics) { IsVisible = false };
        SingleSelectionLayer = new SingleSelectionLayer("singleselection", WorldMetrics);
        DebugLayer = new DebugLayer("debug");
        RulerLayer = new RulerLayer("ruler") { IsVisible = false };
        // The order of this list is the drawing order above the terrain, from seed biomes at the
        // bottom to the ruler at the top; CreateLayers adds the grid and navigation after it.
        Map.Layers.AddRange([SeedBiomeLayer, SlimeChunkLayer, WorldBorderLayer, EntitiesLayer, PlayersLayer, LocalPlayerLayer, SpawnLayer, WarpsLayer,
            SelectionLayer, SingleSelectionLayer, DebugLayer, RulerLayer]);

        // Setting IsIsometric inside UpdateOverlayVisibility raises Changed again, but the repeat
        // computes the same value and raises nothing further.
        Changed.SubscribePrimitives(_ => UpdateOverlayVisibility()).DisposeWith(_disposables);
        Map.Changed.SubscribePrimitives(_ => UpdateOverlayVisibility()).DisposeWith(_disposables);
        GuiSettings.Changed.SubscribePrimitives(_ => UpdateOverlayVisibility()).DisposeWith(_disposables);
        // Applies the toggles once now, before any change arrives.
        UpdateOverlayVisibility();

        ((System.ComponentModel.INotifyPropertyChanged)IsoSettings).PropertyChanged += (_, _) => _ = RecreateIsoLayerAsync();
        // The handler wired just above rebuilds the layer on any isometric settings change; this
        // call builds the first layer without awaiting it.
        _ = RecreateIsoLayerAsync();
    }

    private void UpdateOverlayVisibility()
    {
        // For example, with an isometric layer spanning zoom 2 to 5, zoom 3 counts as isometric
        // and zoom 1 as flat.
        IsIsometric = IsoLayer is { } iso && Map.ZoomLevel >= iso.MinZoomLevel && Map.ZoomLevel <= iso.MaxZoomLevel;
        var flat = !IsIsometric;
        // Markers need the flat view and the global marker switch; entities and warps have no
        // switch of their own.
        var markers = flat && GuiSettings.ShowMarkers;
        TerrainLayer.IsVisible = flat;
        SlimeChunkLayer.IsVisible = flat && ShowSlimeChunks;
        SeedBiomeLayer.IsVisible = flat && ShowSeedBiomes;
        WorldBorderLayer.IsVisible = flat && ShowWorldBorder;
        // Debug is shown in both the flat and the isometric view.
        DebugLayer.IsVisible = ShowDebug;
        EntitiesLayer.IsVisible = markers;
        PlayersLayer.IsVisible = markers && GuiSettings.ShowServerPlayers;
        LocalPlayerLayer.IsVisible = markers && GuiSettings.ShowLocalPlayer;
        SpawnLayer.IsVisible = markers && GuiSettings.ShowSpawn;
        WarpsLayer.IsVisible = markers;
    }

    // The isometric renderer takes its view (angle, pitch, projection, sun, shadows) when made: a change makes the layer anew.
    private async Task RecreateIsoLayerAsync()
    {
        // UseIsometric reads through to the settings that just changed, so it is re-raised first.
        this.RaisePropertyChanged(nameof(UseIsometric));
        var old = IsoLayer;
        // The new layer is made synchronously; only the disposal of the old layer is awaited.
        var layer = UseIsometric ? IsoImageTileLayer.Create(WorkspaceMap, _logger) : null;
        IsoLayer = layer;
        if (old != null)
        {
            Map.Layers.Remove(old);
            await old.DisposeAsync();
        }

        // Another rebuild may replace IsoLayer while the old layer is being disposed, so only the
        // layer still current is inserted. Inserting it just after TerrainLayer puts it below
        // every overlay.
        if (layer != null && ReferenceEquals(IsoLayer, layer))
            Map.Layers.Insert(Map.Layers.IndexOf(TerrainLayer) + 1, layer);
    }
}
