/*
 * Draws a block-coordinate grid over the map, with coordinate labels pinned to all four edges of
 * the control. When the zoom level is fractional it cross-fades between the grids for the floor
 * and ceiling zoom. The constructor redraws whenever the layer's Style or ShowRegionCoordinates
 * changes, and that subscription is released through Disposables. Render reads the viewport once,
 * then calls local DrawGrid and DrawLabel functions. These share the drawing context, colours and
 * viewport captured from Render. Lines on region boundaries get the strongest pen, and each label
 * sits in a box with a single rounded corner.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.Primitives;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.View;

public class GridLayerView : RenderLayerView
{
    public GridLayerView(IMap map, GridLayer layer) : base(map, layer)
    {
        // Any change to either property only invalidates the visual, so the next Render picks up
        // the new colour or label text.
        this.WhenAnyValue(
                x => x.GridLayer.Style,
                x => x.GridLayer.ShowRegionCoordinates
            )
            .SubscribePrimitives(_ => InvalidateVisual())
            .DisposeWith(Disposables);
    }

    public GridLayer GridLayer => (GridLayer)Layer;

    public override void Render(DrawingContext dc)
    {
        // Without a map view there is no viewport to convert block coordinates, so nothing is
        // drawn.
        if (MapView == null)
        {
            return;
        }

        // Light style draws white lines and any other style draws black; the colour's alpha is
        // replaced per pen in DrawGrid.
        var gridColor = GridLayer.Style == LightDarkStyle.Light ? Color.FromRgb(255, 255, 255) : Color.FromRgb(0, 0, 0);
        // If the theme lacks either resource, or it is not a Color, label colours fall back to
        // white background and black text.
        Color labelBg = (this.FindResource(Application.Current.ActualThemeVariant, "ThemeBackgroundColor") as Color?) ?? Colors.White;
        Color labelColor = (this.FindResource(Application.Current.ActualThemeVariant, "ThemeForegroundColor") as Color?) ?? Colors.Black;

        var v = MapView.MapViewport;
        var gridZoomLevelFloor = (int)Math.Floor(v.ZoomLevel);
        var gridZoomLevelCeiling = (int)Math.Ceiling(v.ZoomLevel);

        // An integer zoom draws one grid at full strength; otherwise the weights split by
        // distance, e.g. zoom 1.25 gives floor 1 at 0.75 and ceiling 2 at 0.25.
        if (gridZoomLevelFloor == gridZoomLevelCeiling)
        {
            DrawGrid(
                GetStep(gridZoomLevelFloor),
                GetLabelStep(gridZoomLevelFloor),
                1.0);
            DrawLabel(
                GetLabelStep(gridZoomLevelFloor),
                0,
                1.0);
        }
        else
        {
            var opacityFloor = gridZoomLevelCeiling - v.ZoomLevel;
            var opacityCeiling = v.ZoomLevel - gridZoomLevelFloor;

            DrawGrid(
                GetStep(gridZoomLevelFloor),
                GetLabelStep(gridZoomLevelFloor),
                opacityFloor);
            // The floor zoom's labels stay at full opacity because they remain at the ceiling zoom
            // too.
            DrawLabel(
                GetLabelStep(gridZoomLevelFloor),
                0,
                1.0);

            DrawGrid(
                GetStep(gridZoomLevelCeiling),
                GetLabelStep(gridZoomLevelCeiling),
                opacityCeiling);
            // This draws only the extra ceiling labels: step is the floor label step and offset
            // the ceiling one, e.g. zoom 1.25 gives step 64 and offset 32, so labels at 32, 96, …
            // fade in between the existing ones.
            DrawLabel(
                GetLabelStep(gridZoomLevelFloor),
                GetLabelStep(gridZoomLevelCeiling),
                opacityCeiling);
        }

        return;

        // At negative zoom the spacing doubles per level (-2 gives 512); at zoom 0 and above lines
        // follow chunk borders.
        int GetStep(int zoomLevel)
        {
            if (zoomLevel < 0)
            {
                return 128 << -zoomLevel;
            }

            return GridLayer.WorldMetrics.BlocksPerChunk;
        }

        // Positive zoom halves the label spacing per level but never below 16, e.g. zoom 2 gives
        // 32, zoom 3 and 4 both give 16.
        int GetLabelStep(int zoomLevel)
        {
            if (zoomLevel <= 0)
            {
                return 128 << -zoomLevel; // x2
            }

            return Math.Max(16, 128 >> zoomLevel);
        }

        // The pushed transform is disposed when this call returns, so it applies to grid lines
        // only and not to labels.
        void DrawGrid(int step, int labelStep, double opacity)
        {
            // Offset by half a physical pixel so that thin lines land on pixel boundaries.
            using var stateCanvas = dc.PushTransform(Matrix.CreateTranslation(0.5/v.DpiScale, 0.5/v.DpiScale));

            // Plain lines are fainter at exactly zoom 0; e.g. opacity 0.75 at zoom 1.5 gives alpha
            // 255×0.75×0.6 = 114 after truncation.
            var gridPen = new Pen(
                new Color(
                    (byte)(255 * opacity * (v.ZoomLevel == 0 ? 0.4 : 0.6)),
                    gridColor.R,
                    gridColor.G,
                    gridColor.B
                ).ToUInt32(),
                0.5
            );
            var labelPen = new Pen(
                new Color(
                    (byte)(255 * opacity * (v.ZoomLevel == 0 ? 0.8 : 1.0)),
                    gridColor.R,
                    gridColor.G,
                    gridColor.B
                ).ToUInt32(),
                0.5
            );
            // Region lines keep the full blended alpha and thin out as the zoom drops: 1.0 above
            // zoom 0, 0.75 at exactly 0, 0.5 below.
            var regionPen = new Pen(
                new Color(
                    (byte)(255 * opacity),
                    gridColor.R,
                    gridColor.G,
                    gridColor.B
                ).ToUInt32(),
                v.ZoomLevel > 0 ? 1.0 : (v.ZoomLevel == 0 ? 0.75 : 0.5)
            );

            // Vertical lines
            for (var i = v.VisibleContentRect.Left / step * step; i <= v.VisibleContentRect.Right / step * step; i += step)
            {
                // The start is Left cut to a multiple of step by integer division, which truncates
                // toward zero: Left -70 with step 32 starts at -64, Left 70 at 64.
                dc.DrawLine(
                    GetGridPen(i),
                    v.BlockToView(new BlockPoint(i, v.VisibleContentRect.Top)),
                    v.BlockToView(new BlockPoint(i, v.VisibleContentRect.Bottom))
                );
            }

            // Horizontal lines
            for (var j = v.VisibleContentRect.Top / step * step; j <= v.VisibleContentRect.Bottom / step * step; j += step)
            {
                dc.DrawLine(
                    GetGridPen(j),
                    v.BlockToView(new BlockPoint(v.VisibleContentRect.Left, j)),
                    v.BlockToView(new BlockPoint(v.VisibleContentRect.Right, j))
                );
            }

            // Order decides overlaps: a coordinate that is a multiple of both the region size and
            // labelStep, such as 0, gets the region pen.
            Pen GetGridPen(int i)
            {
                if (i % GridLayer.WorldMetrics.BlocksPerRegion == 0)
                {
                    return regionPen;
                }

                if (i % labelStep == 0)
                {
                    return labelPen;
                }

                return gridPen;
            }
        }

        string GetCoordinateLabel(int coordinate)
        {
            // The number uses the current culture, matching the FormattedText culture below.
            var r = coordinate.ToString(CultureInfo.CurrentCulture);

            if (GridLayer.ShowRegionCoordinates && coordinate % GridLayer.WorldMetrics.BlocksPerRegion == 0)
            {
                // Only exact region boundaries get a second line with the region index, e.g. -2 ×
                // BlocksPerRegion gives "r -2".
                r += "\n" + "r " + ((int)Math.Floor((double)coordinate / GridLayer.WorldMetrics.BlocksPerRegion)).ToString(CultureInfo.CurrentCulture);
            }

            return r;
        }

        void DrawLabel(int step, int offset, double opacity)
        {
            // Text takes the blended opacity directly, while its background is held at 75% of it.
            var textBrush = new SolidColorBrush(
                new Color(
                    (byte)(255 * opacity),
                    labelColor.R,
                    labelColor.G,
                    labelColor.B
                ),
                1.0
            );
            var textBkBrush = new SolidColorBrush(
                new Color(
                    (byte)(255 * opacity * 0.75),
                    labelBg.R,
                    labelBg.G,
                    labelBg.B
                ),
                1.0
            );

            // X-axis coordinate tags
            for (int i = v.VisibleContentRect.Left / step * step + offset; i <= v.VisibleContentRect.Right / step * step + offset; i += step)
            {
                var text = new FormattedText(
                    GetCoordinateLabel(i),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    Typeface.Default,
                    12,
                    textBrush
                );

                var p = v.BlockToView(new BlockPoint(i, v.VisibleContentRect.Top));
                // Top-edge labels are pinned to y = 0 and nudged one physical pixel right of their
                // grid line.
                p = new Point(p.X + 1 / v.DpiScale, 0);

                var textPadding = new Size(4, 2);

                DrawXLabel(p, false, text, textPadding);
                // The bottom copy's box height is text height plus twice the vertical padding, so
                // subtracting it aligns the box with the control's bottom.
                DrawXLabel(new Point(p.X, Bounds.Bottom - (text.Height + textPadding.Height * 2)), true, text, textPadding);
            }

            // Y-axis coordinate tags
            for (int j = v.VisibleContentRect.Top / step * step + offset; j <= v.VisibleContentRect.Bottom / step * step + offset; j += step)
            {
                var text = new FormattedText(
                    GetCoordinateLabel(j),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    Typeface.Default,
                    12,
                    textBrush
                );

                var p = v.BlockToView(new BlockPoint(v.VisibleContentRect.Left, j));
                // Left-edge labels are pinned to x = 0 at the line's height.
                p = new Point(0, p.Y);

                var textPadding = new Size(4, 2);

                DrawYLabel(p, false, text, textPadding);
                // The box width is text width plus twice the 4-unit padding plus 2, so this right
                // copy ends exactly at Bounds.Right.
                DrawYLabel(new Point(Bounds.Right - (text.Width + textPadding.Width * 2 + 2), p.Y), true, text, textPadding);
            }

            return;

            void DrawXLabel(Point p, bool isBottom, FormattedText text, Size textPadding)
            {
                // Uniting square half-rectangles with a rounded full rectangle leaves one rounded
                // corner. Top labels round only bottom-right, and bottom labels only top-right.
                // The left edge stays square against the grid line.
                var tb = new Rect(
                    p.X,
                    p.Y,
                    text.Width + textPadding.Width * 2 + 2,
                    text.Height + textPadding.Height * 2
                );

                p += new Point(textPadding.Width, textPadding.Height);

                dc.DrawGeometry(
                    textBkBrush,
                    null,
                    new CombinedGeometry(
                        GeometryCombineMode.Union,
                        new RectangleGeometry(new Rect(tb.Left, tb.Top, tb.Width / 2, tb.Height)),
                        new CombinedGeometry(
                            GeometryCombineMode.Union,
                            new RectangleGeometry(isBottom ? new Rect(tb.Left, tb.Top + tb.Height / 2, tb.Width, tb.Height / 2) : new Rect(tb.Left, tb.Top, tb.Width, tb.Height / 2)),
                            new RectangleGeometry(tb, 8, 8)
                        )
                    )
                );
                dc.DrawText(text, p);
            }

            void DrawYLabel(Point p, bool isRight, FormattedText text, Size textPadding)
            {
                var tb = new Rect(
                    p.X,
                    p.Y,
                    text.Width + textPadding.Width * 2 + 2,
                    text.Height + textPadding.Height * 2
                );

                // Right-edge boxes keep their extra 2 units on the left, so the text moves over by
                // 2 to sit against the screen edge.
                p += new Point(textPadding.Width + (isRight ? 2 : 0), textPadding.Height);

                // The square top half and the square outer half leave only the inner bottom corner
                // rounded, so the box hangs below its line.
                dc.DrawGeometry(
                    textBkBrush,
                    null,
                    new CombinedGeometry(
                        GeometryCombineMode.Union,
                        new RectangleGeometry(new Rect(tb.Left, tb.Top, tb.Width, tb.Height / 2)),
                        new CombinedGeometry(
                            GeometryCombineMode.Union,
                            new RectangleGeometry(isRight ? new Rect(tb.Left + tb.Width / 2, tb.Top, tb.Width / 2, tb.Height) : new Rect(tb.Left, tb.Top, tb.Width / 2, tb.Height)),
                            new RectangleGeometry(tb, 8, 8)
                        )
                    )
                );
                dc.DrawText(text, p);
            }
        }
    }
}
