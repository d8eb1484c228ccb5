namespace Peltafen.Geometry;

// Every Enum*Zx walks rows: z outer, x inner.
public static class EnumerationExtensions
{
    /// <summary>
    /// An empty or negative-size rect yields nothing.
    /// </summary>
    public static IEnumerable<IntPoint> EnumIntPointsZx(this IntRect r)
    {
        for (var z = r.Top; z < r.Bottom; z++)
            for (var x = r.Left; x < r.Right; x++)
                yield return new IntPoint(x, z);
    }

    /// <summary>Splits the rect into parts of at most <paramref name="size"/> x <paramref name="size"/>, z outer, x inner.</summary>
    public static IEnumerable<IntRect> EnumPartitions(this IntRect r, int size)
    {
        // size must be positive; with 0 the loops never advance. Width 10 with size 4 gives part
        // widths 4, 4, 2.
        for (var z = r.Top; z < r.Bottom; z += size)
            for (var x = r.Left; x < r.Right; x += size)
                yield return IntRect.FromLtrb(x, z, Math.Min(x + size, r.Right), Math.Min(z + size, r.Bottom));
    }
}
