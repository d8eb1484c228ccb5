namespace Peltafen.Geometry;

/// <summary>
/// X and Z span the horizontal plane; there is no Y.
/// </summary>
public interface IIntPoint
{
    int X { get; }
    int Z { get; }
}

public interface IIntRect
{
    int Left { get; }
    int Top { get; }
    int Right { get; }
    int Bottom { get; }
}

internal static class Scaling
{
    // level > 0 multiplies by 2^level, level < 0 divides rounding towards negative infinity
    public static int Point(int v, int level) => level >= 0 ? v << level : v >> -level;

    // an exclusive far edge (right, bottom) grows outwards when scaled down
    public static int Far(int v, int level) => level >= 0 ? v << level : ((v - 1) >> -level) + 1;

    /// <summary>
    /// Floors instead of truncating: FloorDiv(-1, 10) is -1, while -1 / 10 is 0.
    /// </summary>
    public static int FloorDiv(int v, int size) => (int)Math.Floor(v / (double)size);

    /// <summary>
    /// For a positive size the result lies in [0, size): Mod(-3, 10) is 7.
    /// </summary>
    public static int Mod(int v, int size) => v - FloorDiv(v, size) * size;
}
