using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Model.Workspaces.Highlight.DataSources;
using Peltafen.Core.Model.Workspaces.Highlight.Visualizations;
using Peltafen.Geometry;

namespace Peltafen.Tests.Core;

public class HighlightTests
{
    [Fact]
    public async Task BiomeFinderMarksOnlyTheDesertChunks()
    {
        await using var world = await CoreWorld.OpenAsync();
        var factory = CoreWorld.Factory;
        var finder = factory.Create<IBiomeFinderHighlightDataSourceSettings>();
        finder.Expression = "minecraft:desert";
        var dots = factory.Create<IDotHighlightVisualizationSettings>();
        (dots.Color, dots.Size, dots.Opacity, dots.FillSize, dots.BorderSize, dots.OutlineSize) = ("#ff0000", 1, 100, 0, 0, 0);
        var item = factory.Create<IHighlightItem>();
        (item.IsEnabled, item.DataSource, item.Visualization) = (true, "BiomeFinder", "BlockOverlay");
        (item.DataSourceSettings, item.VisualizationSettings) = (factory.SerializeToJson(finder), factory.SerializeToJson(dots));
        var highlight = world.CreateHighlightSettings();
        highlight.IsEnabled = true;
        highlight.Items.Add(item);

        using var tile = await world.RenderAsync(TerrainTileTests.Stylesheet, new BlockRect(0, 0, 32, 32), highlight);

        for (var z = 0; z < 32; z++)
        for (var x = 0; x < 32; x++)
        {
            var p = tile[x, z];
            var marked = p.R == 255 && p.G == 0 && p.B == 0;
            if (x is 15 or 16) continue; // the dots of the desert's edge blocks reach one block over
            Assert.True(marked == (x >= 16), $"{x},{z}: {p}"); // chunks with odd x are desert
        }
    }
}
