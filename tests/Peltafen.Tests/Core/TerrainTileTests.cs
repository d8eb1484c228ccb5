using Peltafen.Geometry;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Tests.Core;

public class TerrainTileTests
{
    internal const string Stylesheet = """
        var STYLESHEET = {
            main: function (s) {
                s.Color("meadow", "#3c9628");
                s.Style("*").Color("#808080");
                s.Style("minecraft:grass_block").Color("meadow");
                s.Style("minecraft:water").Color("#1e3cdc");
                s.Style("minecraft:sand").Color("#e6d28c");
            }
        };
        """;

    [Fact]
    public async Task TileShowsTheStyledColoursOfGrassWaterAndSand()
    {
        await using var world = await CoreWorld.OpenAsync();
        using var tile = await world.RenderAsync(Stylesheet, new BlockRect(0, 0, 32, 32), world.CreateHighlightSettings());

        Assert.Equal((32, 32), (tile.Width, tile.Height));
        Assert.Equal(new Rgba32(0x3c, 0x96, 0x28), tile[2, 12]); // grass, plains chunk 0,0
        Assert.Equal(new Rgba32(0x3c, 0x96, 0x28), tile[12, 28]); // grass, plains chunk 0,1
        Assert.Equal(new Rgba32(0xe6, 0xd2, 0x8c), tile[20, 3]); // sand, desert chunk 1,0
        var water = tile[5, 6]; // the pool: the water colour over its floor, opaque
        Assert.True(water.A == 255 && water.B > 150 && water.B > water.R + 80 && water.B > water.G + 80, water.ToString());
        Assert.NotEqual(new Rgba32(0x1e, 0x3c, 0xdc), water); // water lets its floor show through
    }
}
