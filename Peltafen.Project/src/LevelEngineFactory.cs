/*
 * Builds a ready-to-use level engine for a loaded world. It first loads optional game packs for
 * the world's type: the Java client JAR with datapacks, the Bedrock vanilla resource pack, or the
 * Hytale assets. It then builds block and biome tag registries, expression resolvers and
 * evaluators, and tag associations from configuration files and the pack tags. Several pairs of
 * objects depend on each other, so each pair is created first and linked afterwards through a
 * setter or a captured variable. Texture, model, image and icon providers are added only when the
 * matching pack data loaded, and the pack references are released once the engine holds its own
 * wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DynamicModel.Idm;
using Serilog;
using Peltafen.Common;
using Peltafen.Common.FileStorage;
using Peltafen.Core.Expressions;
using Peltafen.Core.Isometric;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tags;
using Peltafen.Core.Textures;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;
using Peltafen.Level.DataSources.Bedrock;
using Peltafen.Level.DataSources.Hytale;
using Peltafen.Level.DataSources.Java;
using Peltafen.Level.Registry;
using Peltafen.Level.Registry.Biomes;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Project.GamePacks.Bedrock;
using Peltafen.Project.GamePacks.Hytale;
using Peltafen.Project.GamePacks.Java;
using Peltafen.Project.GamePacks.Java.Model;
using Peltafen.Project.RenderImageProvider;

using ITextureWithMetadataSource = Peltafen.Core.Isometric.ITextureWithMetadataSource;

namespace Peltafen.Project;

/// <summary>
/// Stateless entry point: every call builds a fresh set of registries and providers for the world
/// it is given.
/// </summary>
public static class LevelEngineFactory
{
    /// <summary>
    /// The order of steps matters: tags must be fully collected before the block tag registry is
    /// built, and each association object needs its solver or evaluator set before EnsureGenerated
    /// runs.
    /// </summary>
    public static async Task<ILevelEngine> CreateEngineAsync(
        IWorld world,
        IFactory factory,
        LevelEngineOptions options,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        DatapackExtract? packs = null;
        // Any exception from pack loading, including a cast failure in LoadGamePacks, is logged
        // here and packs stays null. The engine is still built, with a NullTextureSource (outside
        // Bedrock) and no model-based providers.
        try
        {
            packs = await LoadGamePacks(world, factory, options, logger, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.Error(e, "Error loading game packs");
        }

        // Only Java worlds whose data version is present and at least 5009 get a default block
        // state resolver. Older or unversioned worlds skip this step entirely.
        if (world is JavaWorld javaWorld && javaWorld.Properties.DataVersion is { } dataVersion && dataVersion >= 5009)
        {
            var defaultBlockStates = ConfigurationLoader.LoadTxtDefaultBlockStates(world.Type, logger);
            // An empty default-state file leaves the world's resolver unchanged rather than
            // setting an empty one.
            if (defaultBlockStates.Count > 0)
            {
                var defaultBlockStateResolver = new DefaultBlockStateResolver(defaultBlockStates, world.Registry.BlockRegistry);
                javaWorld.DefaultBlockStateResolver = defaultBlockStateResolver;
            }
        }

        // Tag definitions are appended in a fixed order: script tags, text tags, then stylesheet
        // tags from the packs when any were loaded.
        var tagDefinitions = new List<TagDefinition>();
        tagDefinitions.AddRange(ConfigurationLoader.LoadJsBlockTags(world.Type, factory, logger));
        tagDefinitions.AddRange(ConfigurationLoader.LoadTxtBlockTags(world.Type, logger));
        if (packs?.Tags is not null)
        {
            tagDefinitions.AddRange(ConfigurationLoader.LoadStylesheetTags(packs.Tags, null));
        }

        // The biome number map is installed on the world's own registry. The cubiomes ids go into
        // a separate map over the same biome registry, which the engine exposes as CubiomesIds.
        var biomeNumberMap = ConfigurationLoader.LoadBiomeNumberMaps(world.Type, "biomenumbers", logger);
        world.Registry.BiomeNumberMap.SetBiomeIds(biomeNumberMap);

        var cubiomesIds = ConfigurationLoader.LoadBiomeNumberMaps(world.Type, "cubiomesids", logger);
        var cubiomesBiomeNumberMap = new BiomeNumberMap(world.Registry.BiomeRegistry, cubiomesIds);

        // Numeric block id and data mappings apply only to Java worlds. Forge mappings are added
        // after the vanilla number and data mappings.
        if (world.Type == WorldType.Java)
        {
            var (blockNumberMap, blockDataMap) = ConfigurationLoader.LoadBlockNumberMaps(world.Type, logger);
            world.Registry.BlockNumberMap.AddBlockNumberMapping(blockNumberMap);
            world.Registry.BlockNumberMap.AddBlockDataMapping(blockDataMap);
            world.Registry.BlockNumberMap.AddBlockNumberMapping(ConfigurationLoader.LoadForgeNumberMaps(world, logger));
        }

        // The registry resolves tag definitions against the world's block registry, using the
        // world's default namespace for unqualified names.
        var blockTagRegistry = new BlockTagRegistry(tagDefinitions, world.Registry.BlockRegistry, world.DefaultNamespace);
        var blockTagAssociations = new BlockTagAssociations(world.Registry.BlockRegistry, blockTagRegistry.GetTags(), logger);

        var blockExpressionSolver = new BlockExpressionSolver(blockTagRegistry, blockTagAssociations);
        // The associations and the solver each need the other, so the solver is injected after
        // both exist. Generating associations before this call would have no solver to use.
        blockTagAssociations.SetBlockExpressionSolver(blockExpressionSolver);

        var blockStateTagNameAssociations = new BlockStateTagNameAssociations(blockTagAssociations, world.Registry.BlockRegistry, logger);
        var blockStateExpressionEvaluator = new BlockStateExpressionEvaluator(world.Registry.BlockRegistry, blockStateTagNameAssociations);
        // The same two-step wiring as the block tag associations: the evaluator needs the state
        // associations, and the associations then receive the evaluator.
        blockStateTagNameAssociations.SetBlockStateExpressionEvaluator(blockStateExpressionEvaluator);

        var blockExpressionResolver = new BlockExpressionResolver(blockTagRegistry, world.Registry.BlockRegistry);

        // Biomes
        var biomeTagRegistry = new TagRegistry([], world.DefaultNamespace);
        // The biome tag registry starts from an empty definition list, and the resolver works over
        // it and the world's biome registry.
        var biomeExpressionResolver = new BiomeExpressionResolver(biomeTagRegistry, world.Registry.BiomeRegistry);

        // Each registered biome tag has its selector expression resolved before the associations
        // below are generated from them.
        foreach (var tag in biomeTagRegistry.GetTags())
        {
            biomeExpressionResolver.ResolveExpression(tag.SelectorExpression);
        }

        // Generate associations
        var tags = biomeTagRegistry.GetTags()
            .Select(tag => new TagAssociation { Tag = tag, IsStateDependent = true })
            .ToArray();
        // The match delegate below captures this variable and reads it only when invoked. The
        // evaluator needs the associations, so it is assigned afterwards; a call to the delegate
        // before that assignment would see null.
        BiomeExpressionEvaluator biomeExpressionEvaluator = null!;
        // Every biome is given the same array of state-dependent tags. The second delegate answers
        // True or False for a tag and a numeric biome id by looking up the biome and matching the
        // tag's selector.
        var biomeTagAssociations = new TagAssociations<int>(
            _ => tags,
            (tag, biome) =>
            {
                return biomeExpressionEvaluator.Match(tag.Tag.SelectorExpression, world.Registry.BiomeRegistry.GetBiome(biome))
                    ? ParsedExpression.True
                    : ParsedExpression.False;
            }, true);

        biomeExpressionEvaluator = new BiomeExpressionEvaluator(biomeTagRegistry, biomeTagAssociations);

        // Associations are generated eagerly for air only: block tags by block index first, then
        // state tag names by state index, because the state associations are built on the block
        // ones.
        await blockTagAssociations.EnsureGenerated(new[] { world.Registry.BlockRegistry.Air.Block.Index }).ConfigureAwait(false);
        await blockStateTagNameAssociations.EnsureGenerated(new[] { world.Registry.BlockRegistry.Air.Index }).ConfigureAwait(false);

        // Both start null. On the Bedrock path they stay null unless the Java client JAR and the
        // mapping file are both present.
        IRef<ITextureWithMetadataSource>? textureSource = null;
        IRef<IBlockStateModelProvider>? blockStateModelProvider = null;

        // Bedrock worlds take textures and models from the Java client JAR. Block states are
        // mapped to Java states, so any pack texture source loaded for Bedrock is not used here.
        if (world.Type == WorldType.Bedrock)
        {
            if (File.Exists(options.JavaClientJarFileName))
            {
                // Null when the mapping file is absent, which skips model setup and leaves both
                // providers null.
                if (LoadBedrockToJavaMappings() is { } mappings)
                {
                    var javaPack = RefCountable.Create(await JavaDataPack.OpenAsync(
                        RefCountable.Create((IFileStorage)new ZipFileStorage(options.JavaClientJarFileName)).Value, string.Empty, logger).ConfigureAwait(false));
                    try
                    {
                        // A separate Java block registry holds the mapped Java states, so the
                        // world's Bedrock registry is not mixed with Java blocks.
                        var javaBlockRegistry = new BlockRegistry(WorldType.Java);

                        var javaTextureSource = RefCountable.Create((ITextureSource)new JavaDatapackTextureSource([javaPack.Value]));
                        // The caching wrapper sits between renderers and the JAR texture lookup.
                        textureSource = RefCountable.Create((ITextureWithMetadataSource)new CachingTextureSource(javaTextureSource.Value));

                        var modelProvider = RefCountable.Create((IModelProvider)new ModelProvider([javaPack.Value]));
                        // The evaluator here is built with null associations, so it runs without
                        // the world's tag associations.
                        var vanillaModelSource = new BlockStateModelProvider(
                            modelProvider.Value,
                            [javaPack.Value],
                            javaBlockRegistry,
                            new BlockStateExpressionEvaluator(javaBlockRegistry, null),
                            textureSource.Value);

                        // Bedrock states are translated through the mapper into Java states, and
                        // the Java model source is then asked for their models.
                        var bedrockModelSource = new BedrockToJavaBlockModelSource(
                            vanillaModelSource,
                            new BedrockToJavaBlockStateMapper(world.Registry.BlockRegistry, javaBlockRegistry, mappings));
                        blockStateModelProvider = RefCountable.Create((IBlockStateModelProvider)bedrockModelSource);
                    }
                    finally
                    {
                        // The pack value is disposed when this block exits, whether the provider
                        // setup succeeded or threw.
                        if (javaPack is not null)
                        {
                            javaPack.Value.Dispose();
                        }
                    }
                }
            }
        }
        else
        {
            // Outside Bedrock, the pack texture source is wrapped in a caching source when
            // present. Otherwise the null source is used, so textureSource is never null on this
            // path.
            textureSource = packs?.TextureSource is not null
                ? RefCountable.Create((ITextureWithMetadataSource)new CachingTextureSource(packs.TextureSource.Value))
                : null;
            textureSource ??= RefCountable.Create((ITextureWithMetadataSource)new NullTextureSource());
            // A model provider is built only when packs, their model provider and the vanilla pack
            // all exist; in practice only Java packs fill all three. The vanilla pack is placed
            // ahead of the other packs.
            blockStateModelProvider = packs is not null && packs.ModelProvider.HasValue && packs.VanillaPack.HasValue
                ? RefCountable.Create((IBlockStateModelProvider)new BlockStateModelProvider(
                    packs.ModelProvider.Value,
                    packs.Packs.Prepend(packs.VanillaPack.Value),
                    world.Registry.BlockRegistry,
                    new BlockStateExpressionEvaluator(world.Registry.BlockRegistry, null),
                    textureSource.Value))
                : null;
        }

        // Every model-derived provider below exists only when a block state model provider was
        // built.
        var isometricParamsProvider =
            blockStateModelProvider is null ? null : new BlockStateParamsProvider(blockStateModelProvider.Value.Item);
        IBlockImageProvider? blockImageProvider = null;
        if (blockStateModelProvider is not null)
        {
            // textureSource is non-null here: both Bedrock assignments happen together, and the
            // other branch always sets it.
            blockImageProvider = new BlockRenderImageProvider(textureSource.Value, world.Registry.BlockRegistry, blockStateModelProvider.Value);
        }

        var blockStateQuadsProvider =
            blockStateModelProvider is null ? null : new BlockStateQuadsProvider(blockStateModelProvider.Value.Item);
        // The icon source needs both the model provider and the quads provider built from it.
        var iconSource =
            blockStateModelProvider is null || blockStateQuadsProvider is null
                ? null
                : new BlockStateIconSource(blockStateModelProvider.Value.Item, blockStateQuadsProvider);

        // On Bedrock without a client JAR, TextureSource and every model-based provider stay null
        // in the engine.
        var engine = new LevelEngine
        {
            BiomeTagAssociations = biomeTagAssociations,
            BiomeTagRegistry = biomeTagRegistry,
            BiomeExpressionEvaluator = biomeExpressionEvaluator,
            BiomeExpressionResolver = biomeExpressionResolver,
            BlockStateTagNameAssociations = blockStateTagNameAssociations,
            BlockTagAssociations = blockTagAssociations,
            BlockTagRegistry = blockTagRegistry,
            BlockExpressionResolver = blockExpressionResolver,
            BlockStateExpressionEvaluator = blockStateExpressionEvaluator,
            BlockExpressionSolver = blockExpressionSolver,
            CubiomesIds = cubiomesBiomeNumberMap,
            TextureSource = textureSource,
            DatapackTextureAverageStyles = packs?.TextureAverageStyles,
            DatapackTintStyles = packs?.TintStyles,
            DatapackTags = packs?.Tags,
            DatapackBiomeTints = packs?.BiomeTints,
            BlockImageProvider = blockImageProvider,
            BlockStateModelProvider = blockStateModelProvider,
            IsometricParamsProvider = isometricParamsProvider,
            BlockStateQuadsProvider = blockStateQuadsProvider,
            BlockIconSource = iconSource,
            Options = options,
        };

        // Releases the extract's own references. The engine holds only the caching and model
        // wrappers built from their values.
        packs?.TextureSource?.Dispose();
        packs?.ModelProvider?.Dispose();
        return engine;
    }

    /// <summary>
    /// Collects what a pack loader produced. Java fills every member, Bedrock fills the texture
    /// source, average styles and tags, and Hytale fills only average styles and tags.
    /// </summary>
    private class DatapackExtract
    {
        public IRef<JavaDataPack>? VanillaPack { get; set; }
        public List<IRef<JavaDataPack>> Packs { get; set; } = new();
        public IRef<ITextureSource>? TextureSource { get; init; }
        public IRef<IModelProvider>? ModelProvider { get; init; }
        public Dictionary<string, TerrainRendererBiomeTints>? BiomeTints { get; init; }
        public List<IStyle>? TextureAverageStyles { get; init; }
        public List<IStyle>? TintStyles { get; init; }
        public List<IStylesheetTag>? Tags { get; init; }
    }

    /// <summary>
    /// Opens the configured client JAR through zip file storage and wraps the resulting pack in a
    /// reference.
    /// </summary>
    private static async Task<IRef<JavaDataPack>?> LoadJavaVanillaPack(LevelEngineOptions options, ILogger logger)
    {
        var fileStorage = RefCountable.Create((IFileStorage)new ZipFileStorage(options.JavaClientJarFileName));
        return RefCountable.Create(await JavaDataPack.OpenAsync(fileStorage.Value, string.Empty, logger).ConfigureAwait(false));
    }

    private static async Task<DatapackExtract?> LoadJavaPacks(
        JavaWorld world,
        IFactory factory,
        LevelEngineOptions options,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // With no JAR path, or a path that does not exist, no packs load. Both cases are logged at
        // information level and return null.
        if (string.IsNullOrWhiteSpace(options.JavaClientJarFileName))
        {
            logger.Information("Skipping datapacks (no client JAR specified)");
            return null;
        }
        if (!File.Exists(options.JavaClientJarFileName))
        {
            logger.Information($"Skipping datapacks (client JAR not found at \"{options.JavaClientJarFileName}\")");
            return null;
        }
        var vanillaPack = RefCountable.Create(await JavaDataPack.OpenAsync(options.JavaClientJarFileName, logger).ConfigureAwait(false));

        // World datapacks load only when UseDatapacks is set; otherwise an empty list is used.
        var packs = options.UseDatapacks
            ? await JavaPacksLoader.LoadDataPacksAsync(world, logger).ConfigureAwait(false)
            : new();

        // The overrides JAR from the application's config folder is appended after the world's
        // datapacks, so it is always the last entry.
        if (options.UseDatapacks)
        {
            var overrides = RefCountable.Create(
                await JavaDataPack.OpenAsync(Path.Combine(AppContext.BaseDirectory, "config", "overrides.jar"), logger).ConfigureAwait(false));
            packs.Add(overrides.Value);
        }

        // Texture styles and tags are derived from the vanilla pack plus the datapacks. Average
        // colours are used only when UseDatapackTextureAverageColors is set.
        var (textureSource, textureStyles, textureAverageStyles, tintStyles, tags) =
            await JavaPacksLoader.LoadJavaTextureStyles(
                    factory,
                    vanillaPack.Value,
                    packs,
                    options.UseDatapackTextureAverageColors,
                    logger,
                    cancellationToken)
                .ConfigureAwait(false);

        // Biome tints are read from the datapacks list (which excludes vanilla) and resolved
        // through the loaded texture source.
        var biomeTints = await JavaPacksLoader.LoadBiomeTintsAsync(packs, textureSource, cancellationToken).ConfigureAwait(false);

        var textureSourceCopy = RefCountable.Create(textureSource);

        // Vanilla comes first, followed by datapacks and finally overrides. For example, two world
        // datapacks produce four entries: vanilla, pack one, pack two, overrides.
        var allPacks = packs.Prepend(vanillaPack.Value).ToArray();
        var modelProvidersFlat = RefCountable.Create((IModelProvider)new ModelProvider(allPacks));

        return new()
        {
            VanillaPack = vanillaPack,
            Packs = packs,
            TextureAverageStyles = textureAverageStyles,
            TintStyles = tintStyles,
            Tags = tags,
            BiomeTints = biomeTints,
            TextureSource = textureSourceCopy,
            ModelProvider = modelProvidersFlat,
        };
    }

    private static async Task<DatapackExtract?> LoadHytalePacks(
        HytaleWorld world,
        IFactory factory,
        LevelEngineOptions options,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // A missing assets file returns null, so Hytale worlds then get no pack tags or average
        // styles.
        if (!File.Exists(options.HytaleVanillaAssetsFileName))
        {
            return null;
        }

        var (textureAverageStyles, tags) =
            await HytalePacksLoader.LoadAsync(
                    world,
                    options.HytaleVanillaAssetsFileName,
                    factory,
                    options.UseDatapacks,
                    options.UseDatapackTextureAverageColors,
                    logger,
                    cancellationToken)
                .ConfigureAwait(false);

        return new()
        {
            TextureAverageStyles = textureAverageStyles,
            Tags = tags,
        };
    }

    private static async Task<DatapackExtract?> LoadBedrockPacks(
        BedrockWorld world,
        IFactory factory,
        LevelEngineOptions options,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // A missing vanilla resource pack returns null.
        if (!File.Exists(options.BedrockVanillaResourcePackFileName))
        {
            return null;
        }

        // Textures are always requested, while datapacks and average colours follow the options.
        // The second returned element is discarded.
        var (textureSource, _, textureAverageStyles, tags) =
            await BedrockPacksLoader.LoadAsync(
                    world,
                    options.BedrockVanillaResourcePackFileName,
                    factory,
                    useDatapacks: options.UseDatapacks,
                    useTextures: true,
                    useAverageColors: options.UseDatapackTextureAverageColors,
                    logger,
                    cancellationToken)
                .ConfigureAwait(false);

        return new()
        {
            TextureAverageStyles = textureAverageStyles,
            Tags = tags,
            TextureSource = RefCountable.Create(textureSource),
        };
    }

    private static IReadOnlyList<BedrockToJavaMapping>? LoadBedrockToJavaMappings()
    {
        // The mapping file is read from the config folder next to the application.
        var mappingsFile = Path.Combine(AppContext.BaseDirectory, "config", "bedrockmapping.json");
        if (!File.Exists(mappingsFile))
        {
            return null;
        }
        var mappingsFileContents = File.ReadAllText(mappingsFile);
        // JSON text of null deserializes to null, which the caller treats the same as a missing
        // file.
        var mappings = JsonSerializer.Deserialize<List<BedrockToJavaMapping>>(mappingsFileContents);
        return mappings;
    }

    private static async Task<DatapackExtract?> LoadGamePacks(
        IWorld world,
        IFactory factory,
        LevelEngineOptions options,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Non-Java worlds load nothing when datapacks are disabled. Java worlds always continue,
        // because the vanilla JAR is still used for textures and models.
        if (!options.UseDatapacks && world.Type != WorldType.Java)
        {
            return null;
        }

        // The casts assume the world's runtime class matches its Type value. A mismatch throws
        // InvalidCastException, which CreateEngineAsync catches and logs. Unknown types yield
        // null.
        return world.Type switch
        {
            WorldType.Java => await LoadJavaPacks((JavaWorld)world, factory, options, logger, cancellationToken).ConfigureAwait(false),
            WorldType.Bedrock => await LoadBedrockPacks((BedrockWorld)world, factory, options, logger, cancellationToken).ConfigureAwait(false),
            WorldType.Hytale => await LoadHytalePacks((HytaleWorld)world, factory, options, logger, cancellationToken).ConfigureAwait(false),
            _ => null,
        };
    }
}
