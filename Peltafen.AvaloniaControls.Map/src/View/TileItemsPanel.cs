/*
 * Positions each child of the panel at its map location. The child's data context supplies a
 * content point, which the enclosing map control's viewport transforms into view coordinates. That
 * point is shifted by the panel's screen offset from the map control, the child is centred on it,
 * and the child is then optionally clamped inside the panel. Nothing is arranged unless both a map
 * control and an ItemsTileControl are logical ancestors.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.View;

public class TileItemsPanel : Panel
{
    protected override Size ArrangeOverride(Size finalSize)
    {
        var mapControl = this.FindLogicalAncestorOfType<IMapControl>();
        if (mapControl == null)
        {
            return finalSize;
        }

        var itemsControl = this.FindLogicalAncestorOfType<ItemsTileControl>();
        if (itemsControl == null)
        {
            return finalSize;
        }

        foreach (Control child in Children)
        {
            // Children whose data context has no location are not arranged in this pass.
            if (child.DataContext is not IHaveLocation haveLocation)
            {
                continue;
            }

            var contentPosition = haveLocation.ContentLocation;
            var viewPosition = mapControl.MapViewport.ContentToView.Transform(contentPosition);

            // adjust view position for screen offset of tile control
            var screenOffset = this.PointToScreen(new Point(0, 0)) - (mapControl as Control)!.PointToScreen(new Point(0, 0));
            // On Windows the pixel offset is divided by the layout scaling first; for example, a
            // 30-pixel offset at scaling 1.5 becomes 20.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                viewPosition -=
                    new Vector(screenOffset.X / this.GetLayoutScaling(), screenOffset.Y / this.GetLayoutScaling());
            }
            else
            {
                viewPosition -= new Vector(screenOffset.X, screenOffset.Y);
            }

            var width = child.DesiredSize.Width;
            var height = child.DesiredSize.Height;
            // Centres the child on its point: a 40x20 child at (100,50) is placed at (80,40).
            viewPosition += new Vector(-width / 2, -height / 2);

            // The right and bottom checks run last, so a child wider than the panel ends with a
            // negative X.
            if (child.DataContext is ITileItemViewModel itemViewModel && itemViewModel.AlignInsideTile)
            {
                if (viewPosition.X < 0)
                {
                    viewPosition = viewPosition.WithX(0);
                }

                if (viewPosition.Y < 0)
                {
                    viewPosition = viewPosition.WithY(0);
                }

                if (viewPosition.X > finalSize.Width - width)
                {
                    viewPosition = viewPosition.WithX(finalSize.Width - width);
                }

                if (viewPosition.Y > finalSize.Height - height)
                {
                    viewPosition = viewPosition.WithY(finalSize.Height - height);
                }
            }

            child.Arrange(new Rect(viewPosition, new Size(width, height)));
        }

        return finalSize;
    }
}
