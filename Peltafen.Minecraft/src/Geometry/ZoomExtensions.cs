/*
 * Scales rectangles, points and sizes by powers of two. A positive zoom level multiplies
 * coordinates by 2^level, and a negative one divides by 2^-level, rounding down. Each public
 * overload passes its type's factory, so the shared generic helpers return the caller's concrete
 * type.
 */
namespace Peltafen.Minecraft.Geometry;

using System;
using Peltafen.Geometry;

public static class ZoomExtensions
{
    public static BlockRect ZoomBy(this BlockRect r, int zoomLevel) =>
        r.ZoomBy(zoomLevel, BlockRect.FromLtrb);

    public static IntRect ZoomBy(this IntRect r, int zoomLevel) =>
        r.ZoomBy(zoomLevel, IntRect.FromLtrb);

    public static IntPoint ZoomBy(this IntPoint p, int zoomLevel) =>
        p.ZoomBy(zoomLevel, IntPoint.Create);

    public static IntSize ZoomBy(this IntSize p, int zoomLevel) =>
        p.ZoomBy(zoomLevel, IntSize.Create);

    public static BlockPoint ZoomBy(this BlockPoint p, int zoomLevel) =>
        p.ZoomBy(zoomLevel, BlockPoint.Create);

    private static T ZoomBy<T>(
        this IIntRect r,
        int zoomLevel,
        Func<int, int, int, int, T> rectFactory) where T : IIntRect
    {
        var factor = 1 << Math.Abs(zoomLevel);
        return zoomLevel < 0
            ? rectFactory(
                (int) Math.Floor(r.Left / (double) factor),
                (int) Math.Floor(r.Top / (double) factor),
                (int) Math.Floor((r.Right - 1d) / factor) + 1,
                (int) Math.Floor((r.Bottom - 1d) / factor) + 1)
            : rectFactory(r.Left * factor, r.Top * factor, r.Right * factor, r.Bottom * factor);
    }

    private static T ZoomBy<T>(
        this IIntPoint p,
        int zoomLevel,
        Func<int, int, T> pointFactory) where T : IIntPoint
    {
        var factor = 1 << Math.Abs(zoomLevel);
        return zoomLevel < 0
            ? pointFactory(
                (int) Math.Floor(p.X / (double) factor),
                (int) Math.Floor(p.Z / (double) factor))
            : pointFactory(p.X * factor, p.Z * factor);
    }
}
