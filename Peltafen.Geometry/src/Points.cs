/*
 * Defines two-dimensional point, vector and size value types for plain ints, blocks, chunks,
 * regions and world positions. Conversions between block, chunk and region spaces use the
 * WorldMetrics shift amounts. Arithmetic right shifts round down, so negative coordinates fall
 * into the chunk or region below, and masks give the offset inside it. Subtracting two points
 * gives a vector, and subtracting a vector from a point gives a point.
 */
namespace Peltafen.Geometry;

public readonly record struct IntVector(int X, int Z);

public readonly record struct IntPoint(int X, int Z) : IIntPoint
{
    public int Left => X;
    public int Top => Z;
    public static IntPoint Create(int x, int z) => new(x, z);
    /// <summary>
    /// Scaling.Point shifts left for levels above 0 and right for levels below, so (-3, 5) at level
    /// -1 becomes (-2, 2).
    /// </summary>
    public IntPoint ScaleBy(int level) => new(Scaling.Point(X, level), Scaling.Point(Z, level));
    /// <summary>
    /// Treats the point as a tile index: (2, -1) with tileSize 512 covers blocks 1024..1536 and
    /// -512..0.
    /// </summary>
    public BlockRect ToBlockRect(int tileSize) => new(X * tileSize, Z * tileSize, tileSize, tileSize);
    public static IntPoint operator +(IntPoint p, IntPoint q) => new(p.X + q.X, p.Z + q.Z);
    public static IntPoint operator -(IntPoint p, IntVector v) => new(p.X - v.X, p.Z - v.Z);
    public static IntVector operator -(IntPoint p, IntPoint q) => new(p.X - q.X, p.Z - q.Z);
    public static explicit operator IntVector(IntPoint p) => new(p.X, p.Z);
}

public readonly record struct IntSize(int Width, int Height) : IIntPoint
{
    public int X => Width;
    public int Z => Height;
    public static IntSize Create(int width, int height) => new(width, height);
    public IntSize ScaleBy(int level) => new(Scaling.Point(Width, level), Scaling.Point(Height, level));
}

public readonly record struct BlockVector(int X, int Z)
{
    public static BlockVector operator *(int f, BlockVector v) => new(f * v.X, f * v.Z);
}

public readonly record struct BlockSize(int Width, int Height)
{
    public int X => Width;
    public int Z => Height;
}

public readonly record struct BlockPoint(int X, int Z) : IIntPoint
{
    public static BlockPoint Empty => default;
    public int Left => X;
    public int Top => Z;
    public static BlockPoint Create(int x, int z) => new(x, z);
    /// <summary>
    /// Scaling.Mod rounds down, so the result stays within 0..tileSize-1 for negative blocks; block
    /// -1 with tileSize 512 gives 511.
    /// </summary>
    public BlockPoint ToTileRelative(int tileSize) => new(Scaling.Mod(X, tileSize), Scaling.Mod(Z, tileSize));
    /// <summary>
    /// With 16-block chunks, the arithmetic shift puts block -17 in chunk -2 and block 15 in chunk
    /// 0.
    /// </summary>
    public ChunkPoint ToChunkPoint(WorldMetrics m) => new(X >> m.BlocksPerChunkShift, Z >> m.BlocksPerChunkShift);
    public RegionPoint ToRegionPoint(WorldMetrics m) => new(X >> m.BlocksPerRegionShift, Z >> m.BlocksPerRegionShift);
    /// <summary>
    /// The mask keeps the low bits, which works because WorldMetrics makes BlocksPerChunk a power
    /// of two; block -1 gives 15 with 16-block chunks.
    /// </summary>
    public BlockPoint ToChunkRelative(WorldMetrics m) => new(X & (m.BlocksPerChunk - 1), Z & (m.BlocksPerChunk - 1));
    public static BlockPoint operator -(BlockPoint p, BlockVector v) => new(p.X - v.X, p.Z - v.Z);
    public static BlockVector operator -(BlockPoint p, BlockPoint q) => new(p.X - q.X, p.Z - q.Z);
    public static explicit operator BlockVector(BlockPoint p) => new(p.X, p.Z);
}

public readonly record struct BlockPoint3D(int X, int Y, int Z);

public readonly record struct ChunkVector(int X, int Z);

public readonly record struct ChunkPoint(int X, int Z) : IIntPoint
{
    public int Left => X;
    public int Top => Z;
    public RegionPoint ToRegionPoint(WorldMetrics m) => new(X >> m.ChunksPerRegionShift, Z >> m.ChunksPerRegionShift);
    /// <summary>
    /// The same masking for chunks within a region: chunk -1 gives 31 with 32 chunks a region.
    /// </summary>
    public ChunkPoint ToRegionRelative(WorldMetrics m) => new(X & (m.ChunksPerRegion - 1), Z & (m.ChunksPerRegion - 1));
    /// <summary>The chunk's place inside its tile of <paramref name="tileSize"/> blocks.</summary>
    public ChunkPoint ToTileRelative(int tileSize, WorldMetrics m) => new(Scaling.Mod(X, tileSize >> m.BlocksPerChunkShift), Scaling.Mod(Z, tileSize >> m.BlocksPerChunkShift));
    /// <summary>
    /// The chunk's full square of blocks: chunk (1, -1) with 16-block chunks covers blocks 16..32
    /// and -16..0.
    /// </summary>
    public BlockRect ToBlockRect(WorldMetrics m) => new(X << m.BlocksPerChunkShift, Z << m.BlocksPerChunkShift, m.BlocksPerChunk, m.BlocksPerChunk);
    public static ChunkPoint operator +(ChunkPoint p, ChunkVector v) => new(p.X + v.X, p.Z + v.Z);
    public static explicit operator ChunkVector(ChunkPoint p) => new(p.X, p.Z);
}

public readonly record struct RegionPoint(int X, int Z) : IIntPoint
{
    public int Left => X;
    public int Top => Z;
    public RegionPoint ScaleBy(int level) => new(Scaling.Point(X, level), Scaling.Point(Z, level));
    /// <summary>
    /// Without metrics, the Minecraft metrics with 32 chunks a region are used.
    /// </summary>
    public ChunkRect ToChunkRect() => ToChunkRect(WorldMetrics.Minecraft);
    public ChunkRect ToChunkRect(WorldMetrics m) => new(X << m.ChunksPerRegionShift, Z << m.ChunksPerRegionShift, m.ChunksPerRegion, m.ChunksPerRegion);
    public BlockRect ToBlockRect(WorldMetrics m) => new(X << m.BlocksPerRegionShift, Z << m.BlocksPerRegionShift, m.BlocksPerRegion, m.BlocksPerRegion);
    /// <summary>
    /// Euclidean distance in region units; the double casts come before the multiplication, so
    /// large differences do not overflow int.
    /// </summary>
    public double DistanceTo(RegionPoint p) => Math.Sqrt((double)(X - p.X) * (X - p.X) + (double)(Z - p.Z) * (Z - p.Z));
}

public readonly record struct WorldPoint(double X, double Z);

public readonly record struct WorldPoint3D(double X, double Y, double Z)
{
    /// <summary>
    /// Floor rather than truncation, so world position -0.5 lies in block -1.
    /// </summary>
    public BlockPoint ToBlockPoint() => new((int)Math.Floor(X), (int)Math.Floor(Z));
}
