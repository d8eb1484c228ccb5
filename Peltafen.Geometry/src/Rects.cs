/*
 * Defines rectangle value types for plain ints or tiles, blocks, chunks and regions, each stored
 * as a corner plus a width and height from which the far edges are derived. Changing space goes
 * through shifts or Scaling helpers that round the near edge down and the exclusive far edge up,
 * so a converted rect covers every unit the source touches. An intersection without area collapses
 * to the empty default, and BoundsRectOf ignores empty operands, so the default rect can serve as
 * the starting value when bounds are accumulated.
 */
namespace Peltafen.Geometry;

// Rects: Left/Top inclusive, Right/Bottom exclusive (Right = Left + Width).

public readonly record struct IntRect(int Left, int Top, int Width, int Height) : IIntRect
{
    public IntRect(IntPoint topLeft, int width, int height) : this(topLeft.X, topLeft.Z, width, height) { }
    public static IntRect Empty => default;
    public int X => Left;
    public int Z => Top;
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    /// <summary>
    /// Any zero or negative size counts as empty, so FromLtrb with right below left also gives an
    /// empty rect.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public IntPoint TopLeft => new(Left, Top);
    public static IntRect FromLtrb(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);
    public bool Contains(IntPoint p) => p.X >= Left && p.X < Right && p.Z >= Top && p.Z < Bottom;
    public IntRect Translate(IntPoint offset) => new(Left + offset.X, Top + offset.Z, Width, Height);
    /// <summary>
    /// Scaling.Far rounds the exclusive edge outward when scaling down: x 1..3 at level -1 becomes
    /// 0..2, since Far(3) = ((3 - 1) &gt;&gt; 1) + 1 = 2.
    /// </summary>
    public IntRect ScaleBy(int level) => FromLtrb(Scaling.Point(Left, level), Scaling.Point(Top, level), Scaling.Far(Right, level), Scaling.Far(Bottom, level));
    public BlockRect ToBlockRect(int tileSize) => new(Left * tileSize, Top * tileSize, Width * tileSize, Height * tileSize);
    /// <summary>
    /// An empty operand is dropped, so accumulating from Empty yields the first non-empty rect. Two
    /// disjoint rects give bounds that include the gap between them.
    /// </summary>
    public static IntRect BoundsRectOf(IntRect a, IntRect b) => a.IsEmpty ? b : b.IsEmpty ? a
        : FromLtrb(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
}

public readonly record struct BlockRect(int Left, int Top, int Width, int Height) : IIntRect
{
    public static BlockRect Empty => default;
    public int X => Left;
    public int Z => Top;
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public BlockPoint TopLeft => new(Left, Top);
    public BlockPoint BottomRight => new(Right, Bottom);
    /// <summary>
    /// Integer division rounds towards zero, so for an odd width the centre sits left of the
    /// middle: Left 0 with Width 5 gives 2.
    /// </summary>
    public BlockPoint Center => new(Left + Width / 2, Top + Height / 2);
    public BlockSize Size => new(Width, Height);
    public static BlockRect FromLtrb(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);
    public bool Contains(BlockPoint p) => p.X >= Left && p.X < Right && p.Z >= Top && p.Z < Bottom;
    public bool Contains(BlockRect r) => r.Left >= Left && r.Right <= Right && r.Top >= Top && r.Bottom <= Bottom;
    /// <summary>
    /// Moves every side outward by n; a negative n shrinks the rect and can make it empty.
    /// </summary>
    public BlockRect Inflate(int n) => FromLtrb(Left - n, Top - n, Right + n, Bottom + n);
    public BlockRect Translate(int dx, int dz) => new(Left + dx, Top + dz, Width, Height);
    public BlockRect Translate(BlockVector v) => Translate(v.X, v.Z);
    public BlockRect ScaleBy(int level) => FromLtrb(Scaling.Point(Left, level), Scaling.Point(Top, level), Scaling.Far(Right, level), Scaling.Far(Bottom, level));
    /// <summary>
    /// Only the corner moves into tile-local coordinates; width and height stay the same, so the
    /// result can extend past the tile.
    /// </summary>
    public BlockRect ToTileRelative(int tileSize) => new(Scaling.Mod(Left, tileSize), Scaling.Mod(Top, tileSize), Width, Height);
    /// <summary>The tiles of <paramref name="tileSize"/> blocks that the rect touches (tileSize 1: the same numbers as an IntRect).</summary>
    public IntRect ToTileRect(int tileSize = 1) => IntRect.FromLtrb(Scaling.FloorDiv(Left, tileSize), Scaling.FloorDiv(Top, tileSize),
        Scaling.FloorDiv(Right - 1, tileSize) + 1, Scaling.FloorDiv(Bottom - 1, tileSize) + 1);
    // block -> chunk -> region by arithmetic shift: block -1 lies in chunk -1 and region -1
    public ChunkRect ToChunkRect(WorldMetrics m) => ChunkRect.FromLtrb(Left >> m.BlocksPerChunkShift, Top >> m.BlocksPerChunkShift,
        ((Right - 1) >> m.BlocksPerChunkShift) + 1, ((Bottom - 1) >> m.BlocksPerChunkShift) + 1);
    /// <summary>
    /// Uses the same rounding as the chunk conversion: with 512-block regions, blocks 0..513 touch
    /// regions 0..2, because (513 - 1) &gt;&gt; 9 = 1, plus one.
    /// </summary>
    public RegionRect ToRegionRect(WorldMetrics m) => RegionRect.FromLtrb(Left >> m.BlocksPerRegionShift, Top >> m.BlocksPerRegionShift,
        ((Right - 1) >> m.BlocksPerRegionShift) + 1, ((Bottom - 1) >> m.BlocksPerRegionShift) + 1);
    /// <summary>
    /// Goes through ToTileRect with tileSize 1, which keeps the same numbers, so blocks come row by
    /// row with z outer and x inner.
    /// </summary>
    public IEnumerable<BlockPoint> EnumBlocksZx() => ToTileRect().EnumIntPointsZx().Select(p => new BlockPoint(p.X, p.Z));
    public BlockRect Intersect(BlockRect other) => Intersect(this, other);
    /// <summary>
    /// Rects that only touch or miss each other give Empty, whose corner is 0, 0 rather than the
    /// place where they met.
    /// </summary>
    public static BlockRect Intersect(BlockRect a, BlockRect b)
    {
        var r = FromLtrb(Math.Max(a.Left, b.Left), Math.Max(a.Top, b.Top), Math.Min(a.Right, b.Right), Math.Min(a.Bottom, b.Bottom));
        return r.IsEmpty ? Empty : r;
    }
    public static BlockRect BoundsRectOf(BlockRect a, BlockRect b) => a.IsEmpty ? b : b.IsEmpty ? a
        : FromLtrb(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
}

public readonly record struct ChunkRect(int Left, int Top, int Width, int Height) : IIntRect
{
    public int X => Left;
    public int Z => Top;
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public ChunkPoint TopLeft => new(Left, Top);
    public static ChunkRect FromLtrb(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);
    public bool Contains(ChunkPoint p) => p.X >= Left && p.X < Right && p.Z >= Top && p.Z < Bottom;
    public ChunkRect Inflate(int n) => FromLtrb(Left - n, Top - n, Right + n, Bottom + n);
    /// <summary>
    /// Chunks to regions use the same shift rounding: chunks -1..1 with 32 chunks a region become
    /// regions -1..1.
    /// </summary>
    public RegionRect ToRegionRect(WorldMetrics m) => RegionRect.FromLtrb(Left >> m.ChunksPerRegionShift, Top >> m.ChunksPerRegionShift,
        ((Right - 1) >> m.ChunksPerRegionShift) + 1, ((Bottom - 1) >> m.ChunksPerRegionShift) + 1);
    public IEnumerable<ChunkPoint> EnumChunksZx() => new IntRect(Left, Top, Width, Height).EnumIntPointsZx().Select(p => new ChunkPoint(p.X, p.Z));
    public ChunkRect Intersect(ChunkRect other) => Intersect(this, other);
    public static ChunkRect Intersect(ChunkRect a, ChunkRect b)
    {
        var r = FromLtrb(Math.Max(a.Left, b.Left), Math.Max(a.Top, b.Top), Math.Min(a.Right, b.Right), Math.Min(a.Bottom, b.Bottom));
        return r.IsEmpty ? default : r;
    }
    public static ChunkRect BoundsRectOf(ChunkRect a, ChunkRect b) => a.IsEmpty ? b : b.IsEmpty ? a
        : FromLtrb(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
    /// <summary>
    /// Folds from the empty default, which BoundsRectOf skips, so an empty sequence gives the
    /// default empty rect.
    /// </summary>
    public static ChunkRect BoundsRectOf(IEnumerable<ChunkRect> rects) => rects.Aggregate(default(ChunkRect), BoundsRectOf);
    /// <summary>
    /// Each point becomes a 1 by 1 rect, so the far points are included: points (0, 0) and (3, 2)
    /// give Left 0, Width 4 and Height 3.
    /// </summary>
    public static ChunkRect BoundsRectOf(IEnumerable<ChunkPoint> points) => BoundsRectOf(points.Select(p => new ChunkRect(p.X, p.Z, 1, 1)));
}

public readonly record struct RegionRect(int Left, int Top, int Width, int Height) : IIntRect
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public RegionPoint TopLeft => new(Left, Top);
    public RegionPoint Center => new(Left + Width / 2, Top + Height / 2);
    public static RegionRect FromLtrb(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);
    public bool Contains(RegionPoint p) => p.X >= Left && p.X < Right && p.Z >= Top && p.Z < Bottom;
    public bool Contains(RegionRect r) => r.Left >= Left && r.Right <= Right && r.Top >= Top && r.Bottom <= Bottom;
    /// <summary>
    /// Uses strict comparisons against the exclusive edges, so rects that only share an edge do not
    /// intersect.
    /// </summary>
    public bool IntersectsWith(RegionRect r) => Left < r.Right && r.Left < Right && Top < r.Bottom && r.Top < Bottom;
    public static RegionRect BoundsRectOf(RegionRect a, RegionRect b) => a.IsEmpty ? b : b.IsEmpty ? a
        : FromLtrb(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
    /// <summary>
    /// All four fields are shifted, so widths scale too: one region becomes a width of 512 blocks
    /// with Minecraft metrics.
    /// </summary>
    public BlockRect ToBlockRect(WorldMetrics m) => new(Left << m.BlocksPerRegionShift, Top << m.BlocksPerRegionShift, Width << m.BlocksPerRegionShift, Height << m.BlocksPerRegionShift);
    public IEnumerable<RegionPoint> EnumRegionsZx() => new IntRect(Left, Top, Width, Height).EnumIntPointsZx().Select(p => new RegionPoint(p.X, p.Z));
    /// <summary>
    /// Like the chunk version, each point counts as one unit, starting from the empty default.
    /// </summary>
    public static RegionRect BoundsRectOf(IEnumerable<RegionPoint> points) => points.Aggregate(default(RegionRect), (r, p) => BoundsRectOf(r, new RegionRect(p.X, p.Z, 1, 1)));
}
