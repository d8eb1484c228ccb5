namespace Peltafen.Core.Tiles.Terrain.Slice;

/// <summary>
/// Sentinel values for cave height data stored as <see cref="short"/>.
/// </summary>
public static class CaveHeights
{
    /// <summary>
    /// None equals default(short), so entries never written read as None.
    /// </summary>
    public const short None = 0;
    public const short Surface = short.MaxValue;
}
