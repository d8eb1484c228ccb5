/*
 * The isometric terrain layer and its geometry: Create turns a map's isometric settings into a
 * renderer and a layer, and the other members move between view pixels and native isometric
 * pixels, the pixels at IsoBaseZoom. Every geometry method scales the viewport up by NativeScale,
 * asks TileTools for tiles and pixels in native pixels, then scales back down. HitTest follows the
 * same path to a tile and a pixel of that tile, then reads that pixel's block offsets from the
 * tile's hit-test buffer and adds them to the tile's world anchor.
 */
using Avalonia;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Core;
using Peltafen.Core.Isometric;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

/// <summary>
/// The isometric terrain: tiles of the isometric image plane (not of blocks), rendered natively at <see cref="IsoBaseZoom"/>
/// and shrunk below it; each pixel keeps the block it shows for hit tests.
/// </summary>
public class IsoImageTileLayer : RenderImageTileLayer, IIsometricLayer
{
    /// <summary>
    /// Zoom level at which one tile pixel is one native isometric pixel. It is also the highest
    /// zoom level the layer shows.
    /// </summary>
    public const int IsoBaseZoom = 4;

    public IsoImageTileLayer(string id, int tileSize, NewIsometricImageTileRenderer renderer,
        IWriteableBitmapPool writeableBitmapPool, int minZoomLevel)
        : base(id, tileSize, renderer, writeableBitmapPool)
    {
        // Kept as the concrete type so that RenderParams can reach the renderer's projection
        // parameters.
        Renderer = renderer;
        // Clamped so that MinZoomLevel never exceeds MaxZoomLevel. For example, a requested
        // minimum of 6 becomes 4.
        MinZoomLevel = Math.Min(minZoomLevel, IsoBaseZoom);
        MaxZoomLevel = IsoBaseZoom;
    }

    /// <summary>
    /// Hides the base property with the concrete renderer type.
    /// </summary>
    public new NewIsometricImageTileRenderer Renderer { get; }

    /// <summary>The isometric layer of a map, as its isometric settings (over the defaults) say; null without block models.</summary>
    public static IsoImageTileLayer? Create(Peltafen.Project.WorkspaceMap map, Serilog.ILogger logger, int tileSize = 256)
    {
        // The map must already have a level engine at this point.
        var level = map.LevelEngine!;
        // Without a block state model provider there is nothing to draw, so no layer is made.
        if (level.BlockStateModelProvider is not { } models)
            return null;
        // Each option takes the map's own value, then the default settings' value, then a literal.
        // Percent values are divided by 100 (Gamma 100 gives 1.0), and MidtoneExponent is divided
        // by 10 (10 gives 1.0).
        var s = map.Settings!.IsometricSettings;
        var d = map.DefaultSettings!.IsometricSettings;
        // An enum setting that is null or does not parse falls back to SunAligned or Bitmask.
        var options = new IsometricRendererOptions
        {
            Gamma = (s.Gamma ?? d.Gamma ?? 100) / 100.0,
            Contrast = (s.Contrast ?? d.Contrast ?? 0) / 100.0,
            MidtoneFactor = (s.MidtoneFactor ?? d.MidtoneFactor ?? 0) / 100.0,
            MidtoneExponent = (s.MidtoneExponent ?? d.MidtoneExponent ?? 10) / 10.0,
            UseAmbientOcclusion = s.UseAmbientOcclusion ?? d.UseAmbientOcclusion ?? false,
            AmbientOcclusionStrength = (s.AmbientOcclusionStrength ?? d.AmbientOcclusionStrength ?? 100) / 100.0,
            UseTopEdgeLight = s.UseTopEdgeLight ?? d.UseTopEdgeLight ?? false,
            TopEdgeLightStrength = (s.TopEdgeLightStrength ?? d.TopEdgeLightStrength ?? 15) / 100.0,
            TopEdgeLightWidth = s.TopEdgeLightWidth ?? d.TopEdgeLightWidth ?? 8,
            HorizontalTintSmoothingRadius = s.HorizontalTintSmoothingRadius ?? d.HorizontalTintSmoothingRadius ?? 0,
            VerticalTintSmoothingRadius = s.VerticalTintSmoothingRadius ?? d.VerticalTintSmoothingRadius ?? 0,
            WaterTransparency = (s.WaterTransparency ?? d.WaterTransparency ?? 100) / 100.0,
            WaterUseDepthLimit = s.WaterUseDepthLimit ?? d.WaterUseDepthLimit ?? true,
            WaterVisibleDepth = s.WaterVisibleDepth ?? d.WaterVisibleDepth ?? 12,
            WaterSmoothFading = s.WaterSmoothFading ?? d.WaterSmoothFading ?? 0,
            UseShadows = s.UseShadows ?? d.UseShadows ?? false,
            ShadowStrength = (s.ShadowStrength ?? d.ShadowStrength ?? 30) / 100.0,
            SunAltitudeAngle = s.SunAltitudeAngle ?? d.SunAltitudeAngle ?? 60,
            SunDirectionAngle = s.SunDirectionAngle ?? d.SunDirectionAngle ?? 120,
            UseVariants = s.UseVariants ?? d.UseVariants ?? true,
            FlatShadingStyle = Enum.TryParse<FlatShadingStyle>((s.FlatShadingStyle ?? d.FlatShadingStyle)?.ToString(), out var f) ? f : FlatShadingStyle.SunAligned,
            ShadowMapMode = Enum.TryParse<BlockModelShadowMapMode>((s.ShadowMapMode ?? d.ShadowMapMode)?.ToString(), out var m) ? m : BlockModelShadowMapMode.Bitmask,
        };
        // Chooses cabinet projection over isometric. Recessions are divided by 16, so the default
        // -4 and 4 become -0.25 and 0.25.
        var cabinet = s.CabinetProjection ?? d.CabinetProjection ?? false;
        // Pitch defaults to 8 and view angle to 0.
        var renderer = new NewIsometricImageTileRenderer(map.World, map.WorkspaceDimension.WorldDimension, map.World.WorldMetrics, logger,
            tileSize, models, level.BlockStateQuadsProvider, level.IsometricParamsProvider, map.World.Registry.BlockRegistry,
            map.MapEngine!.StyleProvider, map.MapEngine.BiomeTintsProvider, level.BlockTagAssociations, level.BlockStateTagNameAssociations,
            map.Settings.SlicerSettings, map.SliceGeneratorBlockStateSettingsProvider,
            map.Settings.SlicerSettings.ToSliceGeneratorOptions(map.Settings.BlockFilterSettings.IsEnabled), options,
            map.WorkspaceDimension.ChunkProcessorService, s.Pitch ?? d.Pitch ?? 8, s.ViewAngle ?? d.ViewAngle ?? 0,
            cabinet ? IsometricProjectionKind.Cabinet : IsometricProjectionKind.Isometric,
            (s.CabinetRecessionX ?? d.CabinetRecessionX ?? -4) / 16.0, (s.CabinetRecessionY ?? d.CabinetRecessionY ?? 4) / 16.0);
        // The minimum zoom defaults to 2 and is then clamped by the constructor.
        return new IsoImageTileLayer("isometric", tileSize, renderer, null!, s.MinZoomLevel ?? d.MinZoomLevel ?? 2);
    }

    /// <summary>
    /// The renderer's projection parameters, which every TileTools call below needs.
    /// </summary>
    private IsometricRenderParams RenderParams => Renderer.Renderer.RenderParams;

    /// <summary>
    /// Tiles carry a hit-test buffer so that HitTest can find the block under a pixel.
    /// </summary>
    protected override ITile CreateTile(TileKey tileKey) => new AvaloniaImageTileWithHitTest(tileKey, TileSize);

    /// <summary>The scale from pixels at the map's zoom level to native isometric pixels.</summary>
    private static double NativeScale(int zoomLevel) => Math.Pow(2, IsoBaseZoom - zoomLevel);

    /// <summary>
    /// Works out which tiles cover the viewport at the current zoom.
    /// </summary>
    protected override IntRect GetVisibleTileRect()
    {
        // No tiles are shown above IsoBaseZoom, or before the layer is on a map.
        if (Map == null || Map.ZoomLevel > IsoBaseZoom)
            return IntRect.Empty;
        // At zoom 2, s is 4: the viewport and the tile size are both scaled up four times to
        // native pixels.
        var s = NativeScale(Map.ZoomLevel);
        // The tile size is truncated to an integer here.
        return TileTools.GetVisibleTileRect(Map.ContentViewport.ViewportRect.Size * s, Map.ContentLocation.Location,
            false, (int)(TileSize * s), 0, 62, 0, RenderParams);
    }

    /// <summary>Where a tile of the map's zoom level shows, in view pixels (device pixels of the viewport).</summary>
    public Rect GetTileViewRect(ITile tile)
    {
        // Computes the tile's rectangle in native pixels and divides it back by s.
        var s = NativeScale(tile.ZoomLevel);
        var rect = TileTools.GetTileDestRect(Map!.ContentViewport.ViewportRect.Size * s, Map.ContentLocation.Location,
            false, TileSize * s, tile.TileX, tile.TileZ, 0, 62, 0, RenderParams);
        // At zoom 2 (s = 4), a native rectangle 1024 wide becomes 256 view pixels wide.
        return new Rect(rect.X / s, rect.Y / s, rect.Width / s, rect.Height / s);
    }

    /// <summary>The block shown at a content point (as the map's content viewport places it) and its height, if a tile shows one there.</summary>
    public (Point?, int?) HitTest(Point contentPoint)
    {
        // Without a map there is nothing to hit.
        if (Map == null)
            return (null, null);
        var viewport = Map.ContentViewport;
        var s = NativeScale(Map.ZoomLevel);
        // The content point is mapped to view pixels relative to the viewport's top left, then
        // scaled to native pixels.
        var view = (contentPoint.Transform(viewport.ContentToView) - viewport.ViewportRect.TopLeft) * s;
        // Returns the tile under the point and the point's native pixel within that tile.
        var (tileX, tileZ, pixelX, pixelY) = TileTools.GetViewportTile(viewport.ViewportRect.Size * s, Map.ContentLocation.Location,
            false, view.X, view.Y, (int)(TileSize * s), 0, 62, 0, RenderParams);
        // Only a visible tile of the current zoom with a filled hit-test buffer can answer.
        var key = new TileKey(tileX, tileZ, Map.ZoomLevel);
        var tile = GetVisibleTiles(false).Select(t => t.Item).OfType<AvaloniaImageTileWithHitTest>().FirstOrDefault(t => t.TileKey == key);
        if (tile?.HitTestBuffer is not { } buffer)
            return (null, null);
        // The buffer holds three shorts per tile pixel: x, y and z offsets. At s = 4 with pixel
        // (400, 100) the tile pixel is (100, 25), so index = (25 * TileSize + 100) * 3.
        var index = ((int)(pixelY / s) * TileSize + (int)(pixelX / s)) * 3;
        var hit = buffer.Memory.Span;
        // Out-of-range pixels and pixels marked short.MaxValue show no block.
        if (index + 2 >= hit.Length || hit[index] == short.MaxValue)
            return (null, null);
        // A zoomed-out tile spans 2^shift native tiles per axis, so shifting its coordinates left
        // by shift gives the native tile whose anchor the offsets are relative to.
        var shift = IsoBaseZoom - Map.ZoomLevel;
        var (anchorX, anchorY, anchorZ) = IsometricTileTools.TileAnchorToWorld(tileX << shift, tileZ << shift, TileSize, false, 0, 62, 0, RenderParams);
        // Adding 0.5 puts the point at the centre of the block. The y offset plus the anchor's y
        // is the block's height.
        return (new Point((int)anchorX + hit[index] + 0.5, (int)anchorZ + hit[index + 2] + 0.5), (int)anchorY + hit[index + 1]);
    }
}
