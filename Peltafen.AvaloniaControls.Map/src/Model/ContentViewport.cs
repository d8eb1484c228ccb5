using Avalonia;

namespace Peltafen.AvaloniaControls.Map.Model;

/// <summary>
/// The visible part of a map: <see cref="ContentRect"/> in content (block) coordinates and <see cref="ViewportRect"/>
/// in view pixels of the whole zoomed content, related by <see cref="ContentToView"/>.
/// </summary>
public sealed record ContentViewport(Rect ContentRect, Rect ViewportRect, Matrix ContentToView)
{
    public static ContentViewport Empty { get; } = new(default, default, Matrix.Identity);

    public Matrix ViewToContent { get; } = ContentToView.Invert();

    public static ContentViewport Create(Point location, int zoomLevel, Size viewPixelSize)
    {
        var scale = Math.Pow(2, zoomLevel);
        var contentToView = Matrix.CreateScale(scale, scale);
        var center = location.Transform(contentToView);
        var viewportRect = new Rect(center.X - viewPixelSize.Width / 2, center.Y - viewPixelSize.Height / 2,
            viewPixelSize.Width, viewPixelSize.Height);
        return new ContentViewport(viewportRect.TransformToAABB(contentToView.Invert()), viewportRect, contentToView);
    }
}
