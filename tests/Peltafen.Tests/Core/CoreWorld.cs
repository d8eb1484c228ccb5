using System.Runtime.CompilerServices;
using DynamicModel.Idm;
using Peltafen.Common;
using Peltafen.Core;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Processing;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Core.Render.Terrain.StyleProvider;
using Peltafen.Core.Stylesheets;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;
using Peltafen.Project;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Tests.Core;

// The small Java world of Level/Data/JavaWorld (chunks 0..1 x 0..1; odd chunk x desert with sand, else plains with grass at y=63;
// a water pool at x 4-7, z 4-7 of chunk 0,0; diamond_ore at 8,12,8 of each chunk) with the tag and expression engines Peltafen.Core works with.
internal sealed class CoreWorld : IAsyncDisposable
{
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;
    public static readonly IFactory Factory = ModelFactory.Create();

    private static string JavaWorldPath([CallerFilePath] string file = "") => Path.Combine(Path.GetDirectoryName(file)!, "..", "Level", "Data", "JavaWorld");

    public required IWorld World { get; init; }
    public required IWorldDimension Dimension { get; init; }
    public required BlockTagAssociations BlockTags { get; init; }
    public required BlockStateTagNameAssociations StateTags { get; init; }
    public required BlockExpressionSolver Solver { get; init; }
    public required BlockStateExpressionEvaluator StateEvaluator { get; init; }
    public required BlockExpressionResolver BlockResolver { get; init; }
    public required BiomeExpressionEvaluator BiomeEvaluator { get; init; }
    public required SliceGeneratorBlockStateSettingsProvider SliceSettings { get; init; }
    public required RegionChunkProcessorService Processor { get; init; }

    public static async Task<CoreWorld> OpenAsync()
    {
        var world = (await Peltafen.Level.DataSources.World.GetWorldAsync(JavaWorldPath(), Log, default))!;
        var dimension = await world.GetDimensionAsync("minecraft:overworld", default);
        var blocks = world.Registry.BlockRegistry;
        var tagRegistry = new BlockTagRegistry([new TagDefinition { Name = "#air", Selector = "minecraft:air, minecraft:cave_air" }, new TagDefinition { Name = "#water", Selector = "minecraft:water" }], blocks, world.DefaultNamespace);
        var blockTags = new BlockTagAssociations(blocks, tagRegistry.GetTags(), Log);
        var solver = new BlockExpressionSolver(tagRegistry, blockTags);
        blockTags.SetBlockExpressionSolver(solver);
        var stateTags = new BlockStateTagNameAssociations(blockTags, blocks, Log);
        var stateEvaluator = new BlockStateExpressionEvaluator(blocks, stateTags);
        stateTags.SetBlockStateExpressionEvaluator(stateEvaluator);
        var sliceSettings = new SliceGeneratorBlockStateSettingsProvider(blocks, tagRegistry, blockTags, stateTags, new SliceGeneratorBlockStateSettingsProviderOptions(), Log);
        await sliceSettings.InitializeAsync();
        return new CoreWorld
        {
            World = world, Dimension = dimension, BlockTags = blockTags, StateTags = stateTags, Solver = solver, StateEvaluator = stateEvaluator,
            BlockResolver = new BlockExpressionResolver(tagRegistry, blocks),
            BiomeEvaluator = new BiomeExpressionEvaluator(new TagRegistry([], world.DefaultNamespace), new TagAssociations<int>(_ => [], (_, _) => ParsedExpression.False, true)),
            SliceSettings = sliceSettings,
            Processor = new RegionChunkProcessorService(dimension, world.Registry, world.WorldMetrics, Log),
        };
    }

    public IHighlightSettings CreateHighlightSettings() => Factory.Create<IHighlightSettings>();

    // renders blockRect at zoom level 0 (a pixel a block) through TerrainRendererService with the styles of the stylesheet script
    public async Task<Image<Rgba32>> RenderAsync(string stylesheetScript, BlockRect blockRect, IHighlightSettings highlightSettings)
    {
        var stylesheets = new[] { new JsStylesheetLoader(Factory, Log).Load(stylesheetScript).stylesheet };
        var styles = new StylesheetCompiler().Compile(stylesheets, World.DefaultNamespace).ToList();
        foreach (var style in styles)
            BlockResolver.ResolveExpression(style.Selector);
        var biomes = World.Registry.BiomeRegistry;
        var generator = new TerrainRendererBlockStylesGenerator(stylesheets, Solver, StateEvaluator, BiomeEvaluator, World.Registry.BlockRegistry, biomes) { MinWorldY = Dimension.MinY, MaxWorldY = Dimension.MaxY };
        var rendererSettings = Factory.Create<IRendererSettings>();
        using var service = new TerrainRendererService<Rgba32>(Dimension, World.Registry, SliceSettings, new TerrainRendererStyleProvider(styles, generator), generator,
            Factory.Create<ISlicerSettings>(), rendererSettings, Processor, null!, Factory.Create<IBlockFilterSettings>(), highlightSettings,
            new IndexedBiomeTintsProvider(biomes, new DictionaryBiomeTintsSource(new Dictionary<string, TerrainRendererBiomeTints>())),
            new IndexedBiomeColorProvider(biomes, new DictionaryBiomeColorSource(new Dictionary<string, string>())),
            new HighlightService<Rgba32>(highlightSettings, Factory, BiomeEvaluator, World.Registry.BlockRegistry, StateEvaluator, biomes, BlockResolver, World.WorldMetrics, World.DefaultNamespace),
            BlockTags, StateTags, World.WorldMetrics, World.Type, null!);

        var done = new TaskCompletionSource<Image<Rgba32>>();
        var request = new TerrainRenderRequest<Rgba32>(blockRect, 0, default, 1, r =>
        {
            done.SetResult(Image.LoadPixelData<Rgba32>(r.DestPixels.Span, r.PixelSize.Width, r.PixelSize.Height));
            return Task.CompletedTask;
        });
        await service.StartRenderAsync([request]);
        return await done.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    public async ValueTask DisposeAsync()
    {
        await Processor.DisposeAsync();
        await World.DisposeAsync();
    }
}
