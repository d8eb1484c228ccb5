using Avalonia;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Core.Isometric;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

/// <summary>
/// The isometric terrain: tiles of the isometric image plane (not of blocks), rendered natively at <see cref="IsoBaseZoom"/>
/// and shrunk below it; each pixel keeps the block it shows for hit tests.
/// </summary>
public class IsoImageTileLayer : RenderImageTileLayer, IIsometricLayer
{
    public const int IsoBaseZoom = 4;

    public IsoImageTileLayer(string id, int tileSize, NewIsometricImageTileRenderer renderer,
        IWriteableBitmapPool writeableBitmapPool, int minZoomLevel)
        : base(id, tileSize, renderer, writeableBitmapPool)
    {
        Renderer = renderer;
        MinZoomLevel = Math.Min(minZoomLevel, IsoBaseZoom);
        MaxZoomLevel = IsoBaseZoom;
    }

    public new NewIsometricImageTileRenderer Renderer { get; }

    private IsometricRenderParams RenderParams => Renderer.Renderer.RenderParams;

    protected override ITile CreateTile(TileKey tileKey) => new AvaloniaImageTileWithHitTest(tileKey, TileSize);

    /// <summary>The scale from pixels at the map's zoom level to native isometric pixels.</summary>
    private static double NativeScale(int zoomLevel) => Math.Pow(2, IsoBaseZoom - zoomLevel);

    protected override IntRect GetVisibleTileRect()
    {
        if (Map == null || Map.ZoomLevel > IsoBaseZoom)
            return IntRect.Empty;
        var s = NativeScale(Map.ZoomLevel);
        return TileTools.GetVisibleTileRect(Map.ContentViewport.ViewportRect.Size * s, Map.ContentLocation.Location,
            false, (int)(TileSize * s), 0, 62, 0, RenderParams);
    }

    /// <summary>Where a tile of the map's zoom level shows, in view pixels (device pixels of the viewport).</summary>
    public Rect GetTileViewRect(ITile tile)
    {
        var s = NativeScale(tile.ZoomLevel);
        var rect = TileTools.GetTileDestRect(Map!.ContentViewport.ViewportRect.Size * s, Map.ContentLocation.Location,
            false, TileSize * s, tile.TileX, tile.TileZ, 0, 62, 0, RenderParams);
        return new Rect(rect.X / s, rect.Y / s, rect.Width / s, rect.Height / s);
    }

    /// <summary>The block shown at a content point (as the map's content viewport places it) and its height, if a tile shows one there.</summary>
    public (Point?, int?) HitTest(Point contentPoint)
    {
        if (Map == null)
            return (null, null);
        var viewport = Map.ContentViewport;
        var s = NativeScale(Map.ZoomLevel);
        var view = (contentPoint.Transform(viewport.ContentToView) - viewport.ViewportRect.TopLeft) * s;
        var (tileX, tileZ, pixelX, pixelY) = TileTools.GetViewportTile(viewport.ViewportRect.Size * s, Map.ContentLocation.Location,
            false, view.X, view.Y, (int)(TileSize * s), 0, 62, 0, RenderParams);
        var key = new TileKey(tileX, tileZ, Map.ZoomLevel);
        var tile = GetVisibleTiles(false).Select(t => t.Item).OfType<AvaloniaImageTileWithHitTest>().FirstOrDefault(t => t.TileKey == key);
        if (tile?.HitTestBuffer is not { } buffer)
            return (null, null);
        var index = ((int)(pixelY / s) * TileSize + (int)(pixelX / s)) * 3;
        var hit = buffer.Memory.Span;
        if (index + 2 >= hit.Length || hit[index] == short.MaxValue)
            return (null, null);
        var shift = IsoBaseZoom - Map.ZoomLevel;
        var (anchorX, anchorY, anchorZ) = IsometricTileTools.TileAnchorToWorld(tileX << shift, tileZ << shift, TileSize, false, 0, 62, 0, RenderParams);
        return (new Point((int)anchorX + hit[index] + 0.5, (int)anchorZ + hit[index + 2] + 0.5), (int)anchorY + hit[index + 1]);
    }
}
