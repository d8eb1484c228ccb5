/*
 * Runs whole features against a small world folder kept beside this source file. ExportImage runs
 * ImageMapExport with the default workspace map settings, an optional renderer change and a zoom,
 * then loads the PNG or QOI result as Rgba32 pixels that IsGrass, IsWater and IsSand sort by
 * colour. Other tests export found blocks to CSV through BlockFinderExport and build a level
 * engine to check block tags and expression matching. Temporary folders and files are removed in
 * finally.
 */
using System.Runtime.CompilerServices;
using DynamicModel.Idm;
using Sdcb.SimdCodecs.Qoi;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core;
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Geometry;
using Peltafen.Level.DataSources;
using Peltafen.Project;
using Peltafen.WebExport;

namespace Peltafen.Tests.Project;

// On the world of make-java-world.py --size 2 (tests/Peltafen.Tests/Level/Data/JavaWorld), with the shipped config folder:
// chunks with odd x are desert (sand), the others plains (grass), a water pool at x 4-7, z 4-7, a diamond ore at (8, 12, 8) of each chunk.
public class ProjectTests
{
    /// <summary>
    /// A logger that discards everything, shared by all tests.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;
    /// <summary>
    /// One model factory, shared by every export and engine.
    /// </summary>
    private static readonly IFactory Factory = ModelFactory.Create();

    /// <summary>
    /// CallerFilePath gives this file's path at compile time, so the world is found relative to the
    /// source tree.
    /// </summary>
    private static string JavaWorldPath([CallerFilePath] string file = "") =>
        Path.Combine(Path.GetDirectoryName(file)!, "..", "Level", "Data", "JavaWorld");

    private static async Task<Image<Rgba32>> ExportImage(string folder, BlockRect area, int zoom, Action<IRendererSettings>? change = null, string extension = "png")
    {
        // The file name includes the zoom and extension, so a second export at the same zoom and
        // extension overwrites the first.
        var options = new ImageMapExportOptions { LevelPath = JavaWorldPath(), OutputFileName = Path.Combine(folder, $"map{zoom}.{extension}"), AreaRect = area, Zoom = zoom };
        var settings = WorkspaceMap.GetDefaultSettings(Factory);
        // The change runs on the renderer settings before the export starts.
        change?.Invoke(settings.RendererSettings);
        await new ImageMapExport(options, Factory, settings, Log).RunAsync(default);
        // QOI output is decoded to raw pixels and wrapped into an image; other extensions are
        // loaded by ImageSharp.
        if (extension != "qoi")
            return await Image.LoadAsync<Rgba32>(options.OutputFileName);
        var qoi = QoiDecoder.Decode(await File.ReadAllBytesAsync(options.OutputFileName));
        return Image.LoadPixelData<Rgba32>(qoi.Pixels, qoi.Width, qoi.Height);
    }

    /// <summary>
    /// Coarse colour tests, e.g. water needs blue more than 40 above red and above green.
    /// </summary>
    private static bool IsGrass(Rgba32 p) => p.A == 255 && p.G > p.R && p.G > p.B;
    private static bool IsWater(Rgba32 p) => p.A == 255 && p.B > p.R + 40 && p.B > p.G;
    private static bool IsSand(Rgba32 p) => p.A == 255 && p.R > 150 && p.G > 140 && p.B < p.R - 30;

    [Fact]
    public async Task ImageMapExportDrawsTheAreaAtItsZoom()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Zoom 0 draws one pixel per block, so 32 blocks give 32 by 32 pixels.
            using var whole = await ExportImage(folder, new BlockRect(0, 0, 32, 32), 0);
            Assert.Equal((32, 32), (whole.Width, whole.Height));
            Assert.True(IsGrass(whole[1, 1]), whole[1, 1].ToString());
            // (5, 6) lies in the pool, (1, 1) and (9, 9) in chunk 0's plains, and x 20 and 30 in
            // chunk 1, which has odd x and is desert.
            Assert.True(IsWater(whole[5, 6]), whole[5, 6].ToString());
            Assert.True(IsGrass(whole[9, 9]), whole[9, 9].ToString());
            Assert.True(IsSand(whole[20, 3]), whole[20, 3].ToString());
            Assert.True(IsSand(whole[30, 28]), whole[30, 28].ToString());
            using var qoi = await ExportImage(folder, new BlockRect(0, 0, 32, 32), 0, extension: "qoi");
            // The QOI export must give the same pixel as the PNG.
            Assert.Equal(whole[5, 6], qoi[5, 6]);

            // blocks 4..11 at two pixels a block: the pool fills the top left 8x8 pixels
            using var zoomed = await ExportImage(folder, new BlockRect(4, 4, 8, 8), 1);
            // 8 blocks at two pixels a block make 16 pixels.
            Assert.Equal((16, 16), (zoomed.Width, zoomed.Height));
            Assert.True(IsWater(zoomed[0, 0]) && IsWater(zoomed[7, 7]), zoomed[7, 7].ToString());
            // Pixel 8 is block 12 and pixel 15 block 11 at z 4, both past the pool's edge at 7.
            Assert.True(IsGrass(zoomed[8, 8]) && IsGrass(zoomed[15, 0]), zoomed[8, 8].ToString());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task AChangedAltitudeRecoloursTheGround()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // the shipped stylesheet's elevation curve: the grass at y=63 is darker once the sea level is above it
            using var before = await ExportImage(folder, new BlockRect(0, 0, 2, 2), 0);
            // The same two-block area exported again after raising the sea level to 100.
            using var after = await ExportImage(folder, new BlockRect(0, 0, 2, 2), 0, s => s.AltitudeSea = 100);
            Assert.True(after[1, 1].G < before[1, 1].G - 10, $"{before[1, 1]} {after[1, 1]}");
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// CSV with a header line, semicolons and the block, x, y and z columns.
    /// </summary>
    private static BlockFinderExportOptions FinderOptions(string destination, string expression) => new()
    {
        LevelPath = JavaWorldPath(),
        BlockExpression = expression,
        Destination = destination,
        CsvHeader = true,
        CsvSeparator = ';',
        CsvFields = [BlockFinderExportCsvField.Block, BlockFinderExportCsvField.X, BlockFinderExportCsvField.Y, BlockFinderExportCsvField.Z],
    };

    [Fact]
    public async Task BlockFinderExportWritesOneCsvLinePerFoundBlock()
    {
        var csv = Path.GetTempFileName();
        try
        {
            await new BlockFinderExport(FinderOptions(csv, "minecraft:diamond_ore"), Factory, Log).RunAsync(Log, default);
            var lines = await File.ReadAllLinesAsync(csv);
            Assert.Equal("BLOCK;X;Y;Z", lines[0]);
            // Sorted ordinally before comparing; one ore per chunk at local (8, 12, 8) puts the
            // blocks at world x and z 8 or 24.
            Assert.Equal(
                ["minecraft:diamond_ore;24;12;24", "minecraft:diamond_ore;24;12;8", "minecraft:diamond_ore;8;12;24", "minecraft:diamond_ore;8;12;8"],
                lines.Skip(1).Order(StringComparer.Ordinal));

            // Deleted first so that the failing export with an unbalanced parenthesis can be shown
            // to throw InvalidTokenException without leaving a file.
            File.Delete(csv);
            await Assert.ThrowsAsync<InvalidTokenException>(() =>
                new BlockFinderExport(FinderOptions(csv, "(minecraft:diamond_ore"), Factory, Log).RunAsync(Log, default));
            Assert.False(File.Exists(csv));
        }
        finally
        {
            File.Delete(csv);
        }
    }

    [Fact]
    public async Task LevelEngineTagsBlocksFromTheConfig()
    {
        // The ! asserts that the world folder was found.
        await using var world = (await World.GetWorldAsync(JavaWorldPath(), Log, default))!;
        using var engine = await LevelEngineFactory.CreateEngineAsync(world, Factory, new LevelEngineOptions(), Log, default);
        var registry = world.Registry.BlockRegistry;
        var water = registry.Water;
        var ore = registry.GetOrAddEmptyBlockState("minecraft:diamond_ore");
        // Tag associations are generated only for the block indices and block state indices given
        // before they are queried.
        await engine.BlockTagAssociations.EnsureGenerated(new[] { water.Block.Index, ore.Block.Index });
        await engine.BlockStateTagNameAssociations.EnsureGenerated(new[] { water.Index, ore.Index });

        // Names of the tags the engine assigns to a block state.
        string[] TagsOf(int state) => engine.BlockStateTagNameAssociations.GetTagNamesForBlockState(state).Select(t => t.Name).ToArray();
        Assert.Contains("#water", TagsOf(water.Index));
        Assert.Contains("#ore", TagsOf(ore.Index)); // "#ore = *_ore"
        Assert.DoesNotContain("#water", TagsOf(ore.Index));

        var natural = ExpressionParser.Parse("#natural".AsMemory(), world.DefaultNamespace); // a tag made of other tags
        // The parsed tag expression is resolved against the engine before the evaluator matches
        // it.
        engine.BlockExpressionResolver.ResolveExpression(natural);
        Assert.True(engine.BlockStateExpressionEvaluator.Match(natural, ore));
    }
}
