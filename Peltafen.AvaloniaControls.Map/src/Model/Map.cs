/*
 * Holds the map's navigation state: a content location paired with a zoom level, the current
 * viewport, the layer list and the last click positions. Setting ContentLocation clamps its zoom
 * into MinZoomLevel..MaxZoomLevel. Two subscriptions made in the constructor then copy that zoom
 * into ZoomLevel, recompute IsIsometric and call UpdateViewport. Adding or removing layers sets
 * each layer's Map back-reference and re-unions ContentBounds. The scroll and scroller methods
 * convert between scroll offsets, view points and content locations through ContentViewport's
 * transforms, and the virtual conversion methods here do no height handling.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using Peltafen.AvaloniaControls.Map.View;

namespace Peltafen.AvaloniaControls.Map.Model;

/// <summary>
/// Pairs a content-space point with the zoom level it belongs to, so Map changes both in one
/// assignment and raises one notification.
/// </summary>
public readonly struct MapContentLocation(Point location, int zoomLevel)
{
    public readonly int ZoomLevel = zoomLevel;
    public readonly Point Location = location;
}

public partial class Map : ReactiveObject, IMap
{
    /// <summary>
    /// Owns the constructor's subscriptions; Dispose releases them.
    /// </summary>
    protected MultipleDisposable Disposables = new();

    private int _zoomLevel;
    private MapContentLocation _contentLocation;


    public Map()
    {
        ContentViewport = ContentViewport.Empty;

        Layers = new AvaloniaList<ILayer>();
        Layers.CollectionChanged += LayersOnCollectionChanged;
        // WhenAnyValue also emits the current value on subscription, so ZoomLevel and IsIsometric
        // are set once at construction. IsIsometric is true only when IsIsometricEnabled is set
        // and some IIsometricLayer's inclusive Min..MaxZoomLevel range contains the new zoom; it
        // is recomputed only when ContentLocation changes.
        this.WhenAnyValue(x => x.ContentLocation).Select(c => c.ZoomLevel).SubscribePrimitives(v =>
        {
            ZoomLevel = v;
            var il = Layers.OfType<IIsometricLayer>()
                .FirstOrDefault(x => v >= x.MinZoomLevel && v <= x.MaxZoomLevel);
            IsIsometric = IsIsometricEnabled && il != null;
        }).DisposeWith(Disposables);
        this.WhenAnyValue(x => x.ContentLocation).SubscribePrimitives(_ => UpdateViewport()).DisposeWith(Disposables);
    }

    [Reactive] public partial Point? ClickContentLocation { get; set; }

    [Reactive] public partial Point? LeftClickContentLocation { get; set; }

    [Reactive] public partial Point? RightClickContentLocation { get; set; }

    public MapContentLocation ContentLocation
    {
        get => _contentLocation;
        // The zoom is clamped before the equality check: with MinZoomLevel 2 and MaxZoomLevel 10,
        // a requested zoom of 12 is stored as 10. Math.Clamp throws if MinZoomLevel exceeds
        // MaxZoomLevel.
        set => this.RaiseAndSetIfChanged(ref _contentLocation,
            new MapContentLocation(value.Location, Math.Clamp(value.ZoomLevel, MinZoomLevel, MaxZoomLevel))); // clamp
    }

    [Reactive] public partial bool IsIsometric { get; private set; }

    [Reactive] public partial bool IsIsometricEnabled { get; set; }

    public virtual Point BlockToContentLocation(Point blockLocation, double y)
    {
        return blockLocation;
    }

    [Reactive] public partial ContentViewport ContentViewport { get; set; }

    [Reactive] public partial Point? FocusContentLocation { get; set; }

    public IAvaloniaList<ILayer> Layers { get; }

    [Reactive] public partial int MaxZoomLevel { get; set; }

    [Reactive] public partial int MinZoomLevel { get; set; }

    [Reactive] public partial Rect ContentBounds { get; private set; }

    [Reactive] public partial int ZoomLevel { get; private set; }

    public virtual Point GetScrollerPosition()
    {
        // Scroller positions are in view space, so the content location is mapped through
        // ContentToView; SetScrollerPosition applies the inverse and keeps the current zoom.
        return ContentLocation.Location.Transform(ContentViewport.ContentToView);
    }

    public virtual void SetScrollerPosition(Point point)
    {
        var p = point.Transform(ContentViewport.ViewToContent);
        ContentLocation = new MapContentLocation(p, ContentLocation.ZoomLevel);
    }

    public virtual Point ScreenToContent(Point screenPixelPoint, MapViewport vp, int? y)
    {
        return vp.ViewToContent.Transform(screenPixelPoint);
    }

    /// <summary>
    /// The base implementation returns the point unchanged and never supplies a y value.
    /// </summary>
    public virtual (Point contentPoint, int? y) HitTest(Point contentPoint, bool wantY)
    {
        return (contentPoint, null);
    }

    /// <summary>
    /// Pads the content bounds by one viewport size per axis. Bounds of 1000x800 with a 200x100
    /// content rect give an extent of 1400x1000, and Math.Max keeps each side non-negative.
    /// </summary>
    public virtual Size GetScrollExtent()
    {
        return new Size(Math.Max(0,ContentBounds.Width + ContentViewport.ContentRect.Width * 2),
            Math.Max(0,ContentBounds.Height + ContentViewport.ContentRect.Height * 2));
    }

    public virtual void SetScrollOffset(Vector scrollOffset)
    {
        // A scroll offset of 0 maps to half a viewport left of and above ContentBounds' top-left;
        // with a 200-wide content rect, offset X 0 gives location X Left − 100.
        ContentLocation = new MapContentLocation(new Point(ContentBounds.Left + scrollOffset.X - ContentViewport.ContentRect.Width / 2,
            ContentBounds.Top + scrollOffset.Y - ContentViewport.ContentRect.Height / 2
        ), ContentLocation.ZoomLevel);
    }

    public virtual Size GetScrollViewport()
    {
        return ContentViewport.ContentRect.Size;
    }

    public virtual Point BlockToViewport(Point blockPoint, double blockY)
    {
        // The result is relative to the viewport's top-left; NavigationLayer's pointer conversion
        // adds that top-left back before mapping to content.
        return ContentViewport.ContentToView.Transform(blockPoint) - ContentViewport.ViewportRect.TopLeft;
    }

    public void UpdateContentBounds()
    {
        if (Layers == null)
        {
            ContentBounds = default;
            return;
        }

        // Starts from a default Rect, so a map with no layers ends with ContentBounds at default.
        ContentBounds = Layers.Aggregate(default(Rect), (current, layer) => current.Union(layer.ContentBounds));
    }

    public void Dispose()
    {
        Layers.Clear();
        Layers.CollectionChanged -= LayersOnCollectionChanged;
        Disposables.Dispose();
    }

    private void LayersOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // On Reset the item lists are not walked, so no Map references are set or cleared, but
        // ContentBounds is still recomputed.
        if (e.Action != NotifyCollectionChangedAction.Reset)
        {
            if (e.NewItems != null)
                foreach (var i in e.NewItems)
                    ((ILayer)i!).Map = this;
            if (e.OldItems != null)
                foreach (var i in e.OldItems)
                    ((ILayer)i!).Map = null;
        }

        UpdateContentBounds();
    }
}
