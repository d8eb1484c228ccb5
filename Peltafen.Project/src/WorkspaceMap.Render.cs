using SixLabors.ImageSharp.PixelFormats;
using Serilog;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Processing;

namespace Peltafen.Project;

public partial class WorkspaceMap
{
    /// <summary>The form the exports call: Java and Bedrock packs only.</summary>
    public static Task<WorkspaceMap> CreateAsync(
        WorkspaceDimension workspaceDimension,
        IWorkspaceMapSettings? settings,
        string? javaClientJarFileName,
        string? bedrockVanillaResourcePackFileName,
        ILogger logger,
        CancellationToken ctsToken)
        => CreateAsync(workspaceDimension, settings, javaClientJarFileName, bedrockVanillaResourcePackFileName, null, logger, ctsToken);

    /// <summary>A 2D terrain renderer over this map's dimension, engines and settings.</summary>
    public TerrainRendererService<Bgra32> CreateTerrainRenderService()
    {
        var settings = Settings!;
        var levelEngine = LevelEngine!;
        var mapEngine = MapEngine!;
        var highlightService = new HighlightService<Bgra32>(
            settings.HighlightSettings,
            Factory,
            levelEngine.BiomeExpressionEvaluator,
            World.Registry.BlockRegistry,
            levelEngine.BlockStateExpressionEvaluator,
            World.Registry.BiomeRegistry,
            levelEngine.BlockExpressionResolver,
            World.WorldMetrics,
            World.DefaultNamespace);

        return new TerrainRendererService<Bgra32>(
            WorkspaceDimension.WorldDimension,
            World.Registry,
            SliceGeneratorBlockStateSettingsProvider,
            mapEngine.StyleProvider,
            mapEngine.StyleGenerator,
            settings.SlicerSettings,
            settings.RendererSettings,
            WorkspaceDimension.ChunkProcessorService,
            levelEngine.BlockImageProvider,
            settings.BlockFilterSettings,
            settings.HighlightSettings,
            mapEngine.BiomeTintsProvider,
            mapEngine.BiomeColorProvider,
            highlightService,
            levelEngine.BlockTagAssociations,
            levelEngine.BlockStateTagNameAssociations,
            World.WorldMetrics,
            World.Type,
            null!); // no block-model shadow maps: the shadow casters then use the slice heights alone
    }
}
