using Avalonia;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Extensions;

/// <summary>Conversions between Peltafen.Geometry's block types and Avalonia's points and rects.</summary>
public static class GeometryExtensions
{
    public static Point ToPoint(this BlockPoint p) => new(p.X, p.Z);

    public static Point ToPoint(this WorldPoint p) => new(p.X, p.Z);

    public static Point ToPoint(this WorldPoint3D p) => new(p.X, p.Z);

    public static BlockPoint ToBlockPoint(this Point p) => new((int)Math.Floor(p.X), (int)Math.Floor(p.Y));

    public static Rect ToRect(this BlockRect r) => new(r.Left, r.Top, r.Width, r.Height);

    /// <summary>The smallest block rect that covers the rect.</summary>
    public static BlockRect ToBlockRect(this Rect r) =>
        BlockRect.FromLtrb((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));

    /// <summary>The intersection of two rects, or an empty rect when they don't overlap.</summary>
    public static Rect SafeIntersect(this Rect a, Rect b) => a.Intersects(b) ? a.Intersect(b) : default;
}
