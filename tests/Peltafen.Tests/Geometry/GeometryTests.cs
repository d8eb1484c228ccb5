using Peltafen.Geometry;

namespace Peltafen.Tests.Geometry;

public class GeometryTests
{
    [Theory]
    [InlineData(-1, -1, -1, 15)]
    [InlineData(0, 0, 0, 0)]
    [InlineData(-16, -1, -1, 0)]
    [InlineData(-17, -2, -1, 15)]
    [InlineData(511, 31, 0, 15)]
    [InlineData(512, 32, 1, 0)]
    [InlineData(-512, -32, -1, 0)]
    [InlineData(-513, -33, -2, 15)]
    public void MinecraftBlockToChunkAndRegion(int blockX, int chunkX, int regionX, int relX)
    {
        var block = new BlockPoint(blockX, 0);
        var m = WorldMetrics.Minecraft;
        Assert.Equal(new ChunkPoint(chunkX, 0), block.ToChunkPoint(m));
        Assert.Equal(new RegionPoint(regionX, 0), block.ToRegionPoint(m));
        Assert.Equal(new RegionPoint(regionX, 0), block.ToChunkPoint(m).ToRegionPoint(m));
        Assert.Equal(relX, block.ToChunkRelative(m).X);
    }

    [Fact]
    public void HytaleChunksAre32BlocksAndRegions32Chunks()
    {
        var m = WorldMetrics.Hytale;
        Assert.Equal(new ChunkPoint(-1, 1), new BlockPoint(-1, 32).ToChunkPoint(m));
        Assert.Equal(new ChunkPoint(31, 5), new ChunkPoint(-1, 5).ToRegionRelative(m));
        Assert.Equal(new RegionPoint(-1, 0), new ChunkPoint(-1, 31).ToRegionPoint(m));
        Assert.Equal(new BlockRect(-1024, 0, 1024, 1024), new RegionPoint(-1, 0).ToBlockRect(m));
    }

    [Fact]
    public void BlockRectToChunkRectCoversEveryTouchedChunk()
    {
        var rect = BlockRect.FromLtrb(-1, -17, 17, 0);
        Assert.Equal(ChunkRect.FromLtrb(-1, -2, 2, 0), rect.ToChunkRect(WorldMetrics.Minecraft));
        Assert.Equal(RegionRect.FromLtrb(-1, -1, 1, 0), rect.ToRegionRect(WorldMetrics.Minecraft));
    }

    [Fact]
    public void RightAndBottomAreExclusive()
    {
        var rect = new BlockRect(-2, -2, 4, 4);
        Assert.True(rect.Contains(new BlockPoint(-2, -2)));
        Assert.True(rect.Contains(new BlockPoint(1, 1)));
        Assert.False(rect.Contains(new BlockPoint(2, 1)));
        Assert.False(rect.Contains(new BlockPoint(1, 2)));
        Assert.True(BlockRect.Intersect(rect, new BlockRect(2, -2, 4, 4)).IsEmpty);
        Assert.Equal(new BlockRect(1, 1, 1, 1), BlockRect.Intersect(rect, new BlockRect(1, 1, 4, 4)));
        Assert.False(new RegionRect(0, 0, 2, 2).IntersectsWith(new RegionRect(2, 0, 1, 1)));
        Assert.Equal(RegionRect.FromLtrb(-3, 1, 2, 5), RegionRect.BoundsRectOf([new RegionPoint(-3, 4), new RegionPoint(1, 1)]));
    }

    [Fact]
    public void EnumerationGoesZOuterXInner()
    {
        var expected = new[] { new ChunkPoint(-1, 0), new ChunkPoint(0, 0), new ChunkPoint(-1, 1), new ChunkPoint(0, 1) };
        Assert.Equal(expected, new ChunkRect(-1, 0, 2, 2).EnumChunksZx());
        Assert.Equal(expected.Select(c => new RegionPoint(c.X, c.Z)), new RegionRect(-1, 0, 2, 2).EnumRegionsZx());
        Assert.Equal(expected.Select(c => new IntPoint(c.X, c.Z)), new IntRect(-1, 0, 2, 2).EnumIntPointsZx());
    }

    [Fact]
    public void ScalingDownRoundsOutwards()
    {
        Assert.Equal(IntRect.FromLtrb(-2, 0, 2, 1), IntRect.FromLtrb(-3, 0, 3, 1).ScaleBy(-1));
        Assert.Equal(new IntPoint(-1, 0), new IntPoint(-1, 1).ScaleBy(-1));
        Assert.Equal(BlockRect.FromLtrb(-6, 0, 6, 2), BlockRect.FromLtrb(-3, 0, 3, 1).ScaleBy(1));
    }
}
