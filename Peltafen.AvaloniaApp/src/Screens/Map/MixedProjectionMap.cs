/*
 * Extends the map model so that, while an isometric tile layer is active, scrolling, hit testing
 * and block/screen conversions go through the isometric projection instead of the flat 2D path.
 * Each override first asks GetIsometricScrollContext (or GetIsometricParams) for the layer's
 * render params and viewport, and falls back to the base map when either is missing. Scroll extent
 * and offset live in a pixel space built from the projected corners of ContentBounds, padded by
 * half a viewport on each side. GetScrollOffset/SetScrollOffset and
 * GetScrollerPosition/SetScrollerPosition are mirrored pairs, so a change to one side needs the
 * same change to the other.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using MathNet.Spatial.Euclidean;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;
using Peltafen.AvaloniaApp.Layers.Isometric;
using Peltafen.Core.Isometric;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Screens.Map;
/// <summary>
/// map control with isometric mode support
/// 
/// it will only run this mode if layers are:
/// 1) visible
/// 2) within layer visibility range
/// 3) of type IsoImageTileLayer
/// 
/// this map transforms the normal content viewport with a position into the isometric environment with its more limited
/// coordinate set.
/// </summary>
public class MixedProjectionMap : Peltafen.AvaloniaControls.Map.Model.Map
{
    /// <summary>
    /// optional callback that supplies a y value for a block in the flat 2D hit test; it is only
    /// called when wantY is true and no visible isometric layer exists.
    /// </summary>
    public Func<BlockPoint, int?>? Get2DHitTestYFunc { get; set; }

    public override Point BlockToContentLocation(Point blockLocation, double y)
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            // block coordinates are divided by 2^IsoBaseZoom before projecting, e.g. IsoBaseZoom 4
            // gives scale 16, so block x 320 becomes 20.
            double scale = 1<<IsoImageTileLayer.IsoBaseZoom;
            var iso = TileTools.BlockToViewportPixel(new Size(100, 100), new Point(0, 0), blockLocation.X / scale, y, blockLocation.Y / scale, 0, 62, 0, renderParams);
            // the projection runs against a fixed 100x100 viewport at the origin, and the 50 taken
            // off here is added back in SetScrollerPosition.
            return new Point(iso.Item1 - 50, iso.Item2 - 50);
        }
        return base.BlockToContentLocation(blockLocation, y);
    }

    public override Size GetScrollExtent()
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            var bounds = GetIsometricScrollBounds(renderParams, ContentBounds.ToBlockRect(), mapViewport.DpiScale);
            var viewportSize = mapViewport.ViewSize;
            // extent is the projected bounds plus one full viewport per axis (half on each side),
            // e.g. bounds 1000 wide and viewport 400 gives 1800; Math.Max keeps it from going
            // negative.
            return new Size(Math.Max(0d, bounds.Width + (viewportSize.Width * 2d)), Math.Max(0d, bounds.Height + (viewportSize.Height * 2d)));
        }
        return base.GetScrollExtent();
    }

    public override Vector GetScrollOffset()
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            var dpiScale = mapViewport.DpiScale;
            var bounds = GetIsometricScrollBounds(renderParams, ContentBounds.ToBlockRect(), dpiScale);
            var viewportSize = mapViewport.ViewSize;
            // the current location is projected at the fixed block height 62, the same height
            // SetScrollOffset unprojects at, so the round trip returns the same point.
            var iso = BlockToIsometricScrollPoint(renderParams, ContentLocation.Location, 62d, dpiScale);
            // offset is the projected location measured from the bounds' top-left, shifted by half
            // a viewport to match the padding added in GetScrollExtent.
            return (Vector)(iso - bounds.TopLeft + new Vector(viewportSize.Width / 2, viewportSize.Height / 2));
        }
        return base.GetScrollOffset();
    }

    public override Size GetScrollViewport()
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            return mapViewport.ViewSize;
        }
        return base.GetScrollViewport();
    }

    public override Point GetScrollerPosition()
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            double scale = 1<<IsoImageTileLayer.IsoBaseZoom;
            var pos = TileTools.BlockToViewportPixelPrecise(new Size(100, 100), new Point(0, 0),
                ContentLocation.Location.X / scale,
                62,
                ContentLocation.Location.Y / scale, 0, 62, 0, renderParams);
            // the projected point is in content space and is mapped to view space before being
            // returned.
            return ContentViewport.ContentToView.Transform(new Point(pos.Item1 - 50, pos.Item2 - 50));
        }
        return base.GetScrollerPosition();
    }

    public override (Point, int?) HitTest(Point contentPoint, bool wantY)
    {
        // only visibility is checked here, not the layer's zoom range that GetIsometricParams
        // checks.
        var iso = Layers.OfType<IsoImageTileLayer>()
                        .FirstOrDefault(x => x.IsActuallyVisible);
        if (iso is not null && iso.MapViewport is not null)
        {
            // the layer's own hit test is tried first; a null point means nothing was hit, so the
            // code falls back to unprojecting at height 62.
            var result = iso.HitTest(contentPoint);
            if (result.Item1 != null)
                return (result.Item1.Value, result.Item2);
            // the point is made relative to the viewport's top-left in view space, then divided by
            // DpiScale below because ScreenToContent multiplies by DpiScale again.
            var vp = ContentViewport.ContentToView.Transform(contentPoint)
                           - ContentViewport.ViewportRect.TopLeft;
            return (ScreenToContent(vp / iso.MapViewport.DpiScale, iso.MapViewport,
                62), 62);
        }
        // flat 2D case: the point is returned unchanged, and y comes from Get2DHitTestYFunc only
        // when wanted.
        return (contentPoint, wantY ? Get2DHitTestYFunc?.Invoke(contentPoint.ToBlockPoint()): null);
    }

    public override Point ScreenToContent(Point screenPixelPoint, MapViewport vp, int? y)
    {
        if (GetIsometricParams(out var renderParams, vp.ZoomLevel))
        {
            // s rescales screen pixels to base-zoom pixels, e.g. IsoBaseZoom 4 and zoom 2 gives s
            // = 4; the viewport size is scaled the same way so both share one pixel space.
            double s = Math.Pow(2d, IsoImageTileLayer.IsoBaseZoom - vp.ZoomLevel);
            var xyz = TileTools.ViewportPixelToBlock(vp.ViewSize * vp.DpiScale * s, vp.Location, screenPixelPoint.X * vp.DpiScale * s,
                screenPixelPoint.Y * vp.DpiScale * s, y ?? 62, 0, 62, 0, renderParams);
            return new Point(xyz.Item1, xyz.Item2);
        }
        return base.ScreenToContent(screenPixelPoint, vp, y);
    }

    public override Point BlockToViewport(Point blockPoint, double blockY)
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            var pos = TileTools.BlockToViewportPixelPrecise(default(Size), default(Point),
                blockPoint.X,
                blockY,
                blockPoint.Y, 0, 62, 0, renderParams);
            // same scale as BlockToIsometricScrollPoint, taken from the visible layer's viewport
            // DpiScale.
            var s = Math.Pow(2d, IsoImageTileLayer.IsoBaseZoom - ZoomLevel) * mapViewport.DpiScale;
            return new Point(pos.Item1/s, pos.Item2/s);
        }

        return base.BlockToViewport(blockPoint, blockY);
    }

    public override void SetScrollOffset(Vector scrollOffset)
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            var dpiScale = mapViewport.DpiScale;
            var bounds = GetIsometricScrollBounds(renderParams, ContentBounds.ToBlockRect(), dpiScale);
            var viewportSize = mapViewport.ViewSize;
            // inverse of GetScrollOffset: remove the half-viewport shift, add back the bounds'
            // top-left, then unproject at height 62.
            var position = IsometricScrollPointToBlock(renderParams, bounds.TopLeft + scrollOffset - new Vector(viewportSize.Width / 2, viewportSize.Height / 2), 62d, dpiScale);
            // only the position changes; the zoom level is carried over.
            ContentLocation = new MapContentLocation(position, ContentLocation.ZoomLevel);
            return;
        }
        base.SetScrollOffset(scrollOffset);
    }

    public override void SetScrollerPosition(Point point)
    {
        if (GetIsometricScrollContext(out var renderParams, out var mapViewport))
        {
            double scale = 1<<IsoImageTileLayer.IsoBaseZoom;
            // inverse of GetScrollerPosition: view to content, add back the 50, unproject, then
            // multiply by the same 2^IsoBaseZoom scale.
            point = ContentViewport.ViewToContent.Transform(point);
            var converted = TileTools.ViewportPixelToBlock(new Size(100, 100), new Point(0, 0), point.X + 50, point.Y + 50, 62, 0, 62, 0, renderParams);
            ContentLocation = new MapContentLocation(new Point(converted.Item1 * scale, converted.Item2 * scale), ContentLocation.ZoomLevel);
            return;
        }
        base.SetScrollerPosition(point);
    }

    /// <summary>
    /// uses the first isometric layer whether visible or not, and succeeds only when zoomLevel
    /// falls inside the layer's optional min/max; a null bound leaves that side open.
    /// </summary>
    public bool GetIsometricParams([NotNullWhen(true)] out IsometricRenderParams? result, double zoomLevel)
    {
        result = null;
        var layer = Layers.OfType<IsoImageTileLayer>().FirstOrDefault();
        if (layer is null)
        {
            return false;
        }
        if (layer.MaxZoomLevel is not null && zoomLevel > layer.MaxZoomLevel) return false;
        if (layer.MinZoomLevel is not null && zoomLevel < layer.MinZoomLevel) return false;
        var renderer = layer.Renderer.Renderer;
        result = renderer.RenderParams;
        return true;
    }

    private bool GetIsometricScrollContext([NotNullWhen(true)] out IsometricRenderParams? renderParams, [NotNullWhen(true)] out MapViewport? mapViewport)
    {
        // both the render params and the viewport must be present for the isometric path to run.
        var layer = Layers.OfType<IsoImageTileLayer>().FirstOrDefault(x => x.IsActuallyVisible);
        renderParams = layer?.Renderer.Renderer.RenderParams;
        mapViewport = layer?.MapViewport;
        return renderParams is not null && mapViewport is not null;
    }

    private Point BlockToIsometricScrollPoint(IsometricRenderParams renderParams, Point blockPoint, double blockY, double dpiScale)
    {
        // with zero size and origin the result is in base-zoom device pixels; dividing by scale
        // gives current-zoom pixels, e.g. base 4, zoom 3, DpiScale 2 gives scale 4, so 800 becomes
        // 200.
        var point = TileTools.BlockToViewportPixelPrecise(default(Size), default(Point), blockPoint.X, blockY, blockPoint.Y, 0, 62, 0, renderParams);
        var scale = Math.Pow(2d, IsoImageTileLayer.IsoBaseZoom - ZoomLevel) * dpiScale;
        return new Point(point.Item1 / scale, point.Item2 / scale);
    }

    private Point IsometricScrollPointToBlock(IsometricRenderParams renderParams, Point scrollPoint, double blockY, double dpiScale)
    {
        var scale = Math.Pow(2d, IsoImageTileLayer.IsoBaseZoom - ZoomLevel) * dpiScale;
        // exact inverse of BlockToIsometricScrollPoint: multiply by the same scale first, then
        // unproject.
        var point = TileTools.ViewportPixelToBlock(default(Size), default(Point), scrollPoint.X * scale, scrollPoint.Y * scale, blockY, 0, 62, 0, renderParams);
        return new Point(point.Item1, point.Item2);
    }

    private Rect GetIsometricScrollBounds(IsometricRenderParams renderParams, BlockRect blockRect, double dpiScale)
    {
        // the bounds cover a box spanning the block rect and heights -64 to 319; all eight corners
        // are projected and their extremes taken.
        const int minY = -64;
        const int maxY = 319;
        var corners = new[]
        {
            new Point3D(blockRect.Left, minY, blockRect.Top),
            new Point3D(blockRect.Left, minY, blockRect.Bottom),
            new Point3D(blockRect.Right, minY, blockRect.Top),
            new Point3D(blockRect.Right, minY, blockRect.Bottom),
            new Point3D(blockRect.Left, maxY, blockRect.Top),
            new Point3D(blockRect.Left, maxY, blockRect.Bottom),
            new Point3D(blockRect.Right, maxY, blockRect.Top),
            new Point3D(blockRect.Right, maxY, blockRect.Bottom),
        }.Select(p => BlockToIsometricScrollPoint(renderParams, new Point(p.X, p.Z), p.Y, dpiScale)).ToArray();
        var minX = corners.Min(p => p.X);
        var maxX = corners.Max(p => p.X);
        var minYPixel = corners.Min(p => p.Y);
        var maxYPixel = corners.Max(p => p.Y);
        // axis-aligned rectangle enclosing every projected corner, in current-zoom pixels.
        return new Rect(minX, minYPixel, maxX - minX, maxYPixel - minYPixel);
    }
}
