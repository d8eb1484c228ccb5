/*
 * Describes one fixed map view, made from a content-space center, a base-2 zoom level, the view
 * size and the DPI scale. The constructor builds the content-to-view matrix, its inverse and the
 * whole-block rectangle that is visible. The conversion methods use these to map block points,
 * rectangles and sizes, in X and Z, to and from view coordinates.
 */
using Avalonia;
using Avalonia.Layout;
using System;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.View;

public class MapViewport
{
	public MapViewport(Point location, double zoomLevel, Size viewSize, double dpiScale)
	{
		Location = location;
		ZoomLevel = zoomLevel;
		ViewSize = viewSize;
		DpiScale = dpiScale;
		// Both branches equal 2^zoomLevel, which is then divided by DpiScale; for example, zoom 2
		// at DPI scale 2 gives 4 / 2 = 2.
		ZoomFactor = (zoomLevel > 0 ? Math.Pow(2, zoomLevel) : 1 / Math.Pow(2, -zoomLevel)) / DpiScale;
		var matrix = Matrix.CreateTranslation(-location.X, -location.Y) * Matrix.CreateScale(ZoomFactor, ZoomFactor);
		// The final translation puts Location at the view center, and the rounding moves the
		// origin onto a device-pixel boundary.
		ContentToView = AdjustToDevicePixels(matrix * Matrix.CreateTranslation(ViewSize.Width / 2, ViewSize.Height / 2), dpiScale);
		ViewToContent = ContentToView.Invert();

		var topLeft = ViewToContent.Transform(new Point(0, 0));
		var bottomRight = ViewToContent.Transform(new Point(ViewSize.Width, ViewSize.Height));

		// Floor and ceiling widen the rectangle to whole blocks, and clamping to a quarter of the
		// int range keeps extreme zooms from overflowing the casts.
		VisibleContentRect = BlockRect.FromLtrb(
			(int)Math.Clamp(Math.Floor(topLeft.X), int.MinValue / 4, int.MaxValue / 4),
			(int)Math.Clamp(Math.Floor(topLeft.Y), int.MinValue / 4, int.MaxValue / 4),
			(int)Math.Clamp(Math.Ceiling(bottomRight.X), int.MinValue / 4, int.MaxValue / 4),
			(int)Math.Clamp(Math.Ceiling(bottomRight.Y), int.MinValue / 4, int.MaxValue / 4));
	}

	public Point Location { get; }
	public double ZoomLevel { get; }
	public double ZoomFactor { get; }
	public Matrix ContentToView { get; }
	public Matrix ViewToContent { get; }
	public BlockRect VisibleContentRect { get; }
	public Size ViewSize { get; }
	public double DpiScale { get; }

	public static Matrix AdjustToDevicePixels(Matrix matrix, double dpiScale)
	{
		var point = matrix.Transform(new Point(0, 0));
		// Only the translation is shifted to the rounded origin; the scale is unchanged.
		Vector delta = new Vector(LayoutHelper.RoundLayoutValue(point.X, dpiScale) - point.X, LayoutHelper.RoundLayoutValue(point.Y, dpiScale) - point.Y);
		return matrix * Matrix.CreateTranslation(delta);
	}


	public Rect BlockToView(BlockRect blockRect)
		=> new Rect(BlockToView(blockRect.TopLeft), BlockToView(blockRect.BottomRight));

	public BlockRect ViewToBlock(Rect rect)
	{
		var topLeft = ViewToBlock(rect.TopLeft);
		var bottomRight = ViewToBlock(rect.BottomRight);
		// View Y corresponds to block Z.
		return BlockRect.FromLtrb(topLeft.X, topLeft.Z, bottomRight.X, bottomRight.Z);
	}

	public Point BlockToView(BlockPoint blockPoint)
		=> ContentToView.Transform(new Point(blockPoint.X, blockPoint.Z));

	public BlockPoint ViewToBlock(Point point)
	{
		var inContentCoordinates = ViewToContent.Transform(point);
		// Floor sends negative values down, so -0.5 maps to block -1, not 0.
		return new BlockPoint((int)Math.Floor(inContentCoordinates.X), (int)Math.Floor(inContentCoordinates.Y));
	}

	public Size BlockToView(BlockSize blockSize)
	{
		// Sizes are only scaled, with no translation or pixel rounding.
		return new Size(blockSize.X * ZoomFactor, blockSize.Z * ZoomFactor);
	}
}
