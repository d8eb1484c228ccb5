/*
 * A value key naming a tile by column X, row Z and zoom level; equality compares all three, which
 * lets it key the visible-tile dictionary.
 */
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.Model;

public readonly struct TileKey(int x, int z, int zoomLevel) : IEquatable<TileKey>
{
    public readonly int X = x;
    public readonly int Z = z;
    public readonly int ZoomLevel = zoomLevel;

    public static bool operator ==(TileKey a, TileKey b)
    {
        return a.X == b.X && a.Z == b.Z && a.ZoomLevel == b.ZoomLevel;
    }

    public static bool operator !=(TileKey a, TileKey b)
    {
        return !(a == b);
    }

    public static TileKey FromTile(ITile tile)
    {
        return new TileKey(tile.TileX, tile.TileZ, tile.ZoomLevel);
    }

    public override bool Equals(object? obj)
    {
        return obj is TileKey key && this == key;
    }

    public override int GetHashCode()
    {
        // ^ binds looser than +, so this is (X*33) ^ Z. For X 1, Z 2, zoom 3 it gives 35, then
        // 35*33 = 1155, and 1155 ^ 3 = 1152.
        var hash = (X << 5) + X ^ Z;
        return (hash << 5) + hash ^ ZoomLevel;
    }

    public IntPoint ToTilePoint()
    {
        return new IntPoint(X, Z);
    }

    public bool Equals(TileKey other)
    {
        return this == other;
    }

    public override string ToString()
    {
        return $"t({X},{Z} @{ZoomLevel})";
    }
}
