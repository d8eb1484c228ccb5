/*
 * Draws an editable selection over the map. A non-interactive overlay dims the area outside the
 * selection and draws dashed guide lines; a dashed rectangle outlines the selection; eight
 * transparent thumbs sit around it. A subscription to the layer's SelectionBlockRect triggers
 * redraw and re-arrangement. ArrangeOverride converts the block rect to view coordinates and
 * places every child. Thumb drags add zoom-corrected deltas to an unsnapped working rect, then
 * write a grid-snapped copy back to the layer. All subscriptions are held in one container that is
 * disposed on unload.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Export;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Selection;

public class SelectionLayerView : PanelLayerView
{
    /// <summary>
    /// Holds the selection subscription and every thumb's drag subscriptions, so that all of them
    /// are released together in OnUnloaded.
    /// </summary>
    private readonly MultipleDisposable _disposables = new();

    private readonly SelectionLayerThumb _leftThumb;
    private readonly SelectionLayerThumb _topThumb;
    private readonly SelectionLayerThumb _rightThumb;
    private readonly SelectionLayerThumb _bottomThumb;
    /// <summary>
    /// The order is top-left, top-right, bottom-right, bottom-left, and ArrangeOverride relies on
    /// it by index.
    /// </summary>
    private readonly SelectionLayerThumb[] _cornerThumbs;

    private readonly SelectionOverlay _selectionOverlay;

    private readonly Rectangle _selectionRectangle;

    private bool _dragging;
    /// <summary>
    /// This is the unsnapped rect built up from drag deltas. While _dragging is set, the thumbs are
    /// placed from it so they follow the pointer even when the layer's rect has snapped to a
    /// coarser grid.
    /// </summary>
    private BlockRect _dragSelectionBlockRect;

    public SelectionLayerView(IMap map, SelectionLayer layer) : base(map, layer)
    {
        // The overlay is added first and is not hit-test visible, so it draws beneath the thumbs
        // and never takes pointer input from them.
        _selectionOverlay = new SelectionOverlay { SelectionLayerView = this, IsHitTestVisible = false };
        Children.Add(_selectionOverlay);

        // The two vectors choose which edges a thumb moves: topLeft scales the delta applied to
        // the left and top edges, widthHeight the delta applied to the right and bottom edges. The
        // left thumb, with (1,0) and (0,0), moves only the left edge horizontally.
        _leftThumb = AddThumb("LeftSide", new Vector(1, 0), new Vector(0, 0));
        _topThumb = AddThumb("TopSide", new Vector(0, 1), new Vector(0, 0));
        _rightThumb = AddThumb("RightSide", new Vector(0, 0), new Vector(1, 0));
        _bottomThumb = AddThumb("BottomSide", new Vector(0, 0), new Vector(0, 1));
        // The corner thumbs are added after the side strips, so they are drawn above the strips
        // where the two overlap.
        _cornerThumbs = [
            AddThumb("TopLeftCorner", new Vector(1, 1), new Vector(0, 0)),
            AddThumb("TopRightCorner", new Vector(0, 1), new Vector(1, 0)),
            AddThumb("BottomRightCorner", new Vector(0, 0), new Vector(1, 1)),
            AddThumb("BottomLeftCorner", new Vector(1, 0), new Vector(0, 1))
        ];
        
        _selectionRectangle = new Rectangle();
        _selectionRectangle.Classes.Add("selectionRectangle");
        // A dynamic resource binding keeps the stroke in step with theme changes.
        _selectionRectangle.Bind(Shape.StrokeProperty, new DynamicResourceExtension("ThemeForegroundBrush"));
        _selectionRectangle.StrokeLineCap = PenLineCap.Flat;
        _selectionRectangle.StrokeThickness = 2;
        _selectionRectangle.StrokeDashArray = new AvaloniaList<double> { 4, 4 };
        _selectionRectangle.IsHitTestVisible = false;
        Children.Add(_selectionRectangle);

        // On each selection change the view redraws and re-arranges, and the overlay receives the
        // rect in content units. The overlay's setter ignores values equal to the current one.
        this.WhenAnyValue(x => x.SelectionLayer.SelectionBlockRect)
            .SubscribePrimitives(r =>
            {
                InvalidateVisual();
                InvalidateArrange();
                _selectionOverlay.Selection = r.ToRect();
            })
            .DisposeWith(_disposables);
    }

    public override void ViewportChanged()
    {
        base.ViewportChanged();

        // Panning or zooming changes view coordinates while the selection stays the same. The
        // overlay is therefore invalidated directly, because its Selection setter would see no
        // change and would not redraw.
        InvalidateVisual();
        InvalidateArrange();

        _selectionOverlay.InvalidateVisual();
    }

    public SelectionLayer SelectionLayer => (SelectionLayer)Layer;

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The outline follows the committed, snapped selection, while during a drag the thumbs
        // follow the unsnapped working rect.
        var rectToRender = GetRenderSelectionRect(SelectionLayer.SelectionBlockRect, finalSize);
        var thumbRenderRect = _dragging
            ? GetRenderSelectionRect(_dragSelectionBlockRect, finalSize)
            : rectToRender;

        _selectionOverlay.Arrange(new Rect(new Point(0, 0), finalSize));

        // Inflating by the stroke thickness of 2 keeps the dashed stroke outside the selected
        // area.
        var strokeRect = rectToRender.Inflate(_selectionRectangle.StrokeThickness);
        _selectionRectangle.Arrange(strokeRect);

        // Side thumbs are 20-unit strips just outside each edge and span the whole control. For
        // example, a render rect with Left 100 gives a left thumb covering x 80 to 100 at full
        // height. Corner thumbs are 20-unit squares placed diagonally outside each corner.
        var thumbSize = 20;
        _leftThumb.Arrange(new Rect(thumbRenderRect.Left - thumbSize, 0, thumbSize, finalSize.Height));
        _topThumb.Arrange(new Rect(0, thumbRenderRect.Top - thumbSize, finalSize.Width, thumbSize));
        _rightThumb.Arrange(new Rect(thumbRenderRect.Right, 0, thumbSize, finalSize.Height));
        _bottomThumb.Arrange(new Rect(0, thumbRenderRect.Bottom, finalSize.Width, thumbSize));

        _cornerThumbs[0].Arrange(new Rect(thumbRenderRect.Left - thumbSize, thumbRenderRect.Top - thumbSize, thumbSize,
            thumbSize));
        _cornerThumbs[1].Arrange(new Rect(thumbRenderRect.Right, thumbRenderRect.Top - thumbSize, thumbSize, thumbSize));
        _cornerThumbs[2].Arrange(new Rect(thumbRenderRect.Right, thumbRenderRect.Bottom, thumbSize, thumbSize));
        _cornerThumbs[3].Arrange(new Rect(thumbRenderRect.Left - thumbSize, thumbRenderRect.Bottom, thumbSize, thumbSize));

        return finalSize;
    }

    /// <summary>
    /// Without a viewport this yields an empty rect at the origin. The intersection with an area
    /// three times the control's size, centered on it, keeps coordinates bounded when the view is
    /// zoomed far in.
    /// </summary>
    private Rect GetRenderSelectionRect(BlockRect selectionBlockRect, Size controlSize)
    {
        return (Layer.MapViewport?.BlockToView(selectionBlockRect) ?? new Rect())
            .SafeIntersect(new Rect(-controlSize.Width, -controlSize.Height,
                controlSize.Width * 3, controlSize.Height * 3));
    }

    /// <summary>
    /// Disposing here ends the selection subscription and the drag subscriptions of all thumbs.
    /// </summary>
    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);

        _disposables.Dispose();
    }

    /// <summary>
    /// The cursor argument is parsed as a standard cursor name such as "LeftSide".
    /// </summary>
    private SelectionLayerThumb AddThumb(string cursor, Vector topLeft, Vector widthHeight)
    {
        var thumb = new SelectionLayerThumb
        {
            Background = Brushes.Transparent,
            Cursor = Cursor.Parse(cursor)
        };

        thumb.Events().DragStarted
            .SubscribePrimitives(args =>
            {
                _dragging = true;

                // Deltas are applied to a snapshot of the committed rect taken when the drag
                // starts.
                _dragSelectionBlockRect = SelectionLayer.SelectionBlockRect;
            })
            .DisposeWith(_disposables);

        thumb.Events().DragCompleted
            .SubscribePrimitives(args =>
            {
                _dragging = false;
                // Re-arranging after the drag moves the thumbs back onto the snapped selection.
                InvalidateArrange();
            })
            .DisposeWith(_disposables);

        // Sample passes on only the latest delta in each 50 ms window, delivered on the main
        // thread. Earlier deltas within the same window are dropped.
        thumb.Events().DragDelta
            .Sample(TimeSpan.FromMilliseconds(50), RxSchedulers.MainThreadScheduler)
            .SubscribePrimitives(args =>
            {
                // A sampled delta can arrive after DragCompleted has cleared the flag; this check
                // ignores it.
                if (_dragging)
                {
                    // Dividing by the zoom factor turns view units into blocks. At zoom 4, a drag
                    // of (40, 0) gives 10 blocks; on the left thumb that is offset (10, 0) and
                    // size (0, 0), so Left grows by 10.
                    var effectiveOffset = args.Vector / Layer.MapViewport.ZoomFactor;
                    var offset = new Vector(
                        topLeft.X * effectiveOffset.X,
                        topLeft.Y * effectiveOffset.Y
                    );
                    var size = new Vector(
                        widthHeight.X * effectiveOffset.X,
                        widthHeight.Y * effectiveOffset.Y
                    );

                    var curRect = _dragSelectionBlockRect;
                    // Min and Max keep opposite edges from crossing. If the left edge is dragged
                    // past the right edge, it stops at the right edge and the width becomes zero.
                    BlockPoint newTopLeft = new(
                        Math.Min(curRect.TopLeft.X + (int)Math.Round(offset.X), curRect.BottomRight.X),
                        Math.Min(curRect.TopLeft.Z + (int)Math.Round(offset.Y), curRect.BottomRight.Z)
                    );
                    BlockPoint newBottomRight = new(
                        Math.Max(curRect.BottomRight.X + (int)Math.Round(size.X), curRect.TopLeft.X),
                        Math.Max(curRect.BottomRight.Z + (int)Math.Round(size.Y), curRect.TopLeft.Z)
                    );
                    var newRect = BlockRect.FromLtrb(newTopLeft.Left, newTopLeft.Top, newBottomRight.Left, newBottomRight.Top);

                    // The unsnapped rect is stored before snapping, so small moves accumulate
                    // across deltas instead of being rounded away each time.
                    _dragSelectionBlockRect = newRect;

                    // This snaps to the nearest grid line. The SelectionBlockRect setter then
                    // applies the layer's own Snap to the result as well.
                    newRect = SelectionLayer.CoordinateType switch
                    {
                        CoordinateType.Chunk =>
                            newRect.ToNearestChunkRect(SelectionLayer.WorldMetrics)
                                .ToBlockRect(SelectionLayer.WorldMetrics),
                        CoordinateType.Region =>
                            newRect.ToNearestRegionRect(SelectionLayer.WorldMetrics)
                                .ToBlockRect(SelectionLayer.WorldMetrics),
                        _ => newRect
                    };

                    SelectionLayer.SelectionBlockRect = newRect;
                    InvalidateArrange();
                }
            })
            .DisposeWith(_disposables);

        Children.Add(thumb);

        return thumb;
    }

    /// <summary>
    /// Dims everything outside Selection with a translucent theme background and extends the
    /// selection's edges to the control's borders as dashed lines.
    /// </summary>
    public class SelectionOverlay : Control
    {
        private Rect _selection;

        public Rect Selection
        {
            get => _selection;
            set
            {
                if (_selection == value)
                    return;
                _selection = value;

                InvalidateVisual();
            }
        }

        /// <summary>
        /// This must be set before the first render, because Render dereferences it.
        /// </summary>
        public SelectionLayerView SelectionLayerView { get; set; } = null!;

        public override void Render(DrawingContext dc)
        {
            base.Render(dc);

            if (SelectionLayerView.MapView == null)
                return;
            // Selection is held in content coordinates, and ContentToView maps it to pixels for
            // drawing.
            var selectionRenderRect =
                SelectionLayerView.Layer.MapViewport!.ContentToView.Transform(Selection);
            // If the theme resource is missing or is not a Color, white is used.
            var backgroundColor =
                Application.Current!.FindResource(
                    Application.Current?.ActualThemeVariant ?? ThemeVariant.Default, "ThemeBackgroundColor") is Color
                    c
                    ? c
                    : Colors.White;
            // Four bands cover the area outside the selection without overlapping: left at full
            // height, top between the selection's left and right edges, right at full height, and
            // bottom between the same edges.
            dc.FillRectangle(new SolidColorBrush(backgroundColor, 0.6),
                new Rect(new Point(0, 0), new Point(selectionRenderRect.Left, Bounds.Height)));
            dc.FillRectangle(new SolidColorBrush(backgroundColor, 0.6),
                new Rect(new Point(selectionRenderRect.Left, 0),
                    new Point(selectionRenderRect.Right, selectionRenderRect.Top)));
            dc.FillRectangle(new SolidColorBrush(backgroundColor, 0.6),
                new Rect(new Point(selectionRenderRect.Right, 0), new Point(Bounds.Width, Bounds.Height)));
            dc.FillRectangle(new SolidColorBrush(backgroundColor, 0.6),
                new Rect(new Point(selectionRenderRect.Left, selectionRenderRect.Bottom),
                    new Point(selectionRenderRect.Right, Bounds.Height)));

            if (Application.Current!.FindResource(
                    Application.Current?.ActualThemeVariant ?? ThemeVariant.Default,
                    "ThemeForegroundBrush") is not IBrush
                foregroundBrush)
                foregroundBrush = Brushes.Black;

            // A thickness of one divided by the layout scaling gives one device pixel; at scaling
            // 2 the thickness is 0.5.
            var pen = new Pen(foregroundBrush,
                1d / this.GetLayoutScaling(),
                DashStyle.Dash);
            // The dash style passed to the constructor is replaced by a 4-on, 4-off pattern with
            // zero offset.
            pen.DashStyle = new DashStyle([4, 4], 0);
            var strokeThickness = pen.Thickness;

            // Shifting by half the stroke thickness centers each line on a device pixel.
            var selectionRect = selectionRenderRect.Translate(new Vector(strokeThickness / 2, strokeThickness / 2));
            // The eight lines run from the selection's corners out to the control edges. Lines on
            // the left and top are moved out by one stroke thickness so they sit just outside the
            // selection.
            dc.DrawLine(pen, new Point(selectionRect.Left - strokeThickness, selectionRect.Top - strokeThickness),
                new Point(selectionRect.Left - strokeThickness, 0));
            dc.DrawLine(pen, new Point(selectionRect.Left - strokeThickness, selectionRect.Bottom),
                new Point(selectionRect.Left - strokeThickness, Bounds.Height));
            dc.DrawLine(pen, new Point(selectionRect.Right, selectionRect.Top - strokeThickness),
                new Point(selectionRect.Right, 0));
            dc.DrawLine(pen, new Point(selectionRect.Right, selectionRect.Bottom),
                new Point(selectionRect.Right, Bounds.Height));
            dc.DrawLine(pen, new Point(selectionRect.Left - strokeThickness, selectionRect.Top - strokeThickness),
                new Point(0, selectionRect.Top - strokeThickness));
            dc.DrawLine(pen, new Point(selectionRect.Left - strokeThickness, selectionRect.Bottom),
                new Point(0, selectionRect.Bottom));
            dc.DrawLine(pen, new Point(selectionRect.Right, selectionRect.Top - strokeThickness),
                new Point(Bounds.Width, selectionRect.Top - strokeThickness));
            dc.DrawLine(pen, new Point(selectionRect.Right, selectionRect.Bottom),
                new Point(Bounds.Width, selectionRect.Bottom));
        }
    }
}
