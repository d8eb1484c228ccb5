/*
 * Builds and keeps in step the three engines a map view of one workspace dimension needs: a level
 * engine, a slice-generator block-state settings provider, and a map engine, all configured from
 * an IWorkspaceMapSettings object. CreateAsync and ReloadStylesheetsAsync run the same three
 * Recreate steps in that order. Each later step is built from, or checked against, the level
 * engine the earlier step produced. Each step rebuilds its object only when it is missing or its
 * freshly computed options or dependencies differ from those it was built with. The block filter
 * expression parsed from the settings is stored in a field and read by BlockFilterFunction, which
 * the provider receives as a delegate. GetVersionHash condenses the settings, stylesheets and
 * block tag selectors into one SHA-256 hex string.
 */
using System.Text;
using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Serilog;
using Peltafen.Core;
using Peltafen.Core.Expressions;
using Peltafen.Core.Isometric;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Render;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.DataSources;

using FlatShadingStyle = Peltafen.Core.Model.Workspaces.FlatShadingStyle;
using BlockModelShadowMapMode = Peltafen.Core.BlockModelRender.BlockModelShadowMapMode;

namespace Peltafen.Project;

public partial class WorkspaceMap : ReactiveObject, IDisposable
{
    protected readonly ILogger Logger;
    /// <summary>
    /// These three file names are never checked for null here, so null can reach them;
    /// RecreateLevelEngineIfNeededAsync forwards each one only for the world types that use it.
    /// </summary>
    private readonly string _bedrockVanillaResourcePackFileName;
    private readonly string _javaClientJarFileName;
    private readonly string _hytaleVanillaAssetsFileName;
    private readonly CachedFocusInfoProvider _focusInfoProvider;
    /// <summary>
    /// Released in Dispose together with the engines.
    /// </summary>
    private IWorldRegion? _cachedRegion;
    /// <summary>
    /// 0 while live and 1 once Dispose has started; it is only changed through Interlocked so that
    /// concurrent Dispose calls cannot both get past the check.
    /// </summary>
    private int _isDisposed;
    /// <summary>
    /// The last filter built by BuildBlockFilterExpression, or null when filtering is off or no
    /// filter text is set. BlockFilterFunction reads it, and the provider check compares against it
    /// to decide whether a rebuild is needed.
    /// </summary>
    private ParsedExpression? _blockFilterExpression;

    /// <summary>
    /// Private because it builds no engines; callers go through CreateAsync, which finishes the
    /// setup.
    /// </summary>
    private WorkspaceMap(
        WorkspaceDimension workspaceDimension,
        IWorkspaceMapSettings? settings,
        IWorkspaceMapSettings? defaultSettings,
        string? javaClientJarFileName,
        string? bedrockVanillaResourcePackFileName,
        string? hytaleVanillaAssetsFileName,
        ILogger logger)
    {
        Factory = workspaceDimension.Factory;
        WorkspaceDimension = workspaceDimension;
        World = workspaceDimension.WorkspaceLevel.World;
        _javaClientJarFileName = javaClientJarFileName!;
        _bedrockVanillaResourcePackFileName = bedrockVanillaResourcePackFileName!;
        _hytaleVanillaAssetsFileName = hytaleVanillaAssetsFileName!;
        Logger = logger.ForContext("SourceContext", "WorkspaceMap");
        Settings = settings ?? GetEmptySettings(Factory);
        DefaultSettings = defaultSettings;
        PredefinedFilters = new PredefinedFilters(workspaceDimension.WorkspaceLevel.World.Type);
        // The focus provider receives this map before any engine exists.
        _focusInfoProvider = new CachedFocusInfoProvider(this);
    }

    /// <summary>
    /// Stays null until CreateAsync has run RecreateMapEngineIfNeededAsync, and is replaced
    /// whenever that step rebuilds.
    /// </summary>
    public IMapEngine? MapEngine { get; private set; }
    public ILevelEngine? LevelEngine { get; private set; }
    public IFocusInfoProvider FocusInfoProvider => _focusInfoProvider;
    public IFactory Factory { get; }
    public WorkspaceDimension WorkspaceDimension { get; }

    /// <summary>
    /// The Recreate methods read whatever object is current when they run, so a newly assigned
    /// settings object affects the engines on the next ReloadStylesheetsAsync.
    /// </summary>
    [Reactive]
    public partial IWorkspaceMapSettings? Settings { get; set; }
    
    
    public RegionRect BoundsRegionRect => WorkspaceDimension.WorldDimension.Regions.BoundsRegionRect;

    public IWorkspaceMapSettings? DefaultSettings { get; }
    public PredefinedFilters PredefinedFilters { get; }
    public IWorld World { get; }

    public SliceGeneratorBlockStateSettingsProvider SliceGeneratorBlockStateSettingsProvider { get; private set; } = null!; // WorkspaceMap.CreateAsync ensures this is set

    /// <summary>
    /// The order of the three awaits matters. The provider and the map engine are both built from
    /// the LevelEngine created first, and the map engine check compares MapEngine.LevelEngine with
    /// the current LevelEngine.
    /// </summary>
    public static async Task<WorkspaceMap> CreateAsync(
        WorkspaceDimension workspaceDimension,
        IWorkspaceMapSettings? settings,
        string? javaClientJarFileName,
        string? bedrockVanillaResourcePackFileName,
        string? hytaleVanillaAssetsFileName,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Defaults are built even when settings are supplied, because the provider step falls back
        // to DefaultSettings for values that are still null.
        var defaultSettings = GetDefaultSettings(workspaceDimension.Factory);
        settings ??= defaultSettings;
        var map = new WorkspaceMap(
            workspaceDimension,
            settings,
            defaultSettings,
            javaClientJarFileName,
            bedrockVanillaResourcePackFileName,
            hytaleVanillaAssetsFileName,
            logger);

        await map.RecreateLevelEngineIfNeededAsync(cancellationToken).ConfigureAwait(false);
        await map.RecreateSliceGeneratorBlockStateSettingsProviderIfNeededAsync(cancellationToken).ConfigureAwait(false);
        await map.RecreateMapEngineIfNeededAsync(cancellationToken).ConfigureAwait(false);
        return map;
    }

    /// <summary>
    /// Starts from GetEmptySettings, copies renderer values from TerrainRendererOptions.Default,
    /// and fills the isometric group with fixed numbers.
    /// </summary>
    public static IWorkspaceMapSettings GetDefaultSettings(IFactory factory)
    {
        var settings = GetEmptySettings(factory);

        // Renderer settings
        settings.RendererSettings.ColoringMode = TerrainRendererOptions.Default.ColoringMode;
        settings.RendererSettings.WaterHeightmapMode = TerrainRendererOptions.Default.WaterHeightmapMode;
        settings.RendererSettings.HeightmapGradient = null;
        settings.RendererSettings.WaterHeightmapGradient = null;
        settings.RendererSettings.WaterDepthmapGradient = null;

        // The renderer default is a factor and the setting is stored on a 0–100 style scale, so a
        // factor of 0.5 is stored as 50.
        settings.RendererSettings.ShadowStrength = TerrainRendererOptions.Default.ShadowStrength * 100;
        settings.RendererSettings.ShadowMode = TerrainRendererOptions.Default.ShadowMode;
        settings.RendererSettings.ShadowFoliageOpacity = TerrainRendererOptions.Default.ShadowFoliageOpacity;
        settings.RendererSettings.ShadowWaterOpacity = TerrainRendererOptions.Default.ShadowWaterOpacity;
        settings.RendererSettings.ShadowOpacitySmoothing = TerrainRendererOptions.Default.ShadowOpacitySmoothing;
        settings.RendererSettings.SunDirectionAngle = TerrainRendererOptions.Default.SunDirectionAngle;
        settings.RendererSettings.SunAltitudeAngle = TerrainRendererOptions.Default.SunAltitudeAngle;
        settings.RendererSettings.WaterVisibilityRange = TerrainRendererOptions.Default.WaterVisibilityRange;
        settings.RendererSettings.UseBlockModels = false;
        settings.RendererSettings.WaterBlendingStrength = TerrainRendererOptions.Default.WaterBlendingStrength;
        settings.RendererSettings.WaterBlendingFadeStart = TerrainRendererOptions.Default.WaterBlendingFadeStart;
        settings.RendererSettings.WaterBlendingFadeRange = TerrainRendererOptions.Default.WaterBlendingFadeRange;
        settings.RendererSettings.WaterDarkeningStart = TerrainRendererOptions.Default.WaterDarkeningStart;
        settings.RendererSettings.WaterDarkeningStrength = TerrainRendererOptions.Default.WaterDarkeningStrength;
        settings.RendererSettings.WaterDarkeningRange = TerrainRendererOptions.Default.WaterDarkeningRange;
        settings.RendererSettings.WaterShadingStrength = TerrainRendererOptions.Default.WaterShadingStrength;
        settings.RendererSettings.WaterShadingFadeStart = TerrainRendererOptions.Default.WaterShadingFadeStart;
        settings.RendererSettings.WaterShadingFadeRange = TerrainRendererOptions.Default.WaterShadingFadeRange;
        settings.RendererSettings.GlassOpacity = TerrainRendererOptions.Default.GlassOpacity;
        settings.RendererSettings.BarrierOpacity = TerrainRendererOptions.Default.BarrierOpacity;
        settings.RendererSettings.UseElevationShading = TerrainRendererOptions.Default.UseElevationShading;
        settings.RendererSettings.UseCaveEnhancements = TerrainRendererOptions.Default.UseCaveEnhancements;
        settings.RendererSettings.NightMode = TerrainRendererOptions.Default.NightMode;

        // Isometric settings
        settings.IsometricSettings.Pitch = 14;
        settings.IsometricSettings.ViewAngle = 0;
        settings.IsometricSettings.UseIsometric = false;
        settings.IsometricSettings.CabinetProjection = false;
        settings.IsometricSettings.CabinetRecessionX = -4;
        settings.IsometricSettings.CabinetRecessionY = 4;
        settings.IsometricSettings.UseAmbientOcclusion = true;
        settings.IsometricSettings.UseTopEdgeLight = false;
        settings.IsometricSettings.TopEdgeLightStrength = 12;
        settings.IsometricSettings.TopEdgeLightWidth = 8;
        settings.IsometricSettings.AmbientOcclusionStrength = 65;
        settings.IsometricSettings.MinZoomLevel = 2;
        settings.IsometricSettings.HorizontalTintSmoothingRadius = 3;
        settings.IsometricSettings.VerticalTintSmoothingRadius = 0;
        settings.IsometricSettings.Gamma = 100;
        settings.IsometricSettings.Contrast = 0;
        settings.IsometricSettings.MidtoneFactor = 0;
        settings.IsometricSettings.MidtoneExponent = 10;
        settings.IsometricSettings.WaterTransparency = 100;
        settings.IsometricSettings.WaterUseDepthLimit = true;
        settings.IsometricSettings.WaterVisibleDepth = 12;
        settings.IsometricSettings.WaterSmoothFading = 0;
        settings.IsometricSettings.SunDirectionAngle = 150;
        settings.IsometricSettings.SunAltitudeAngle = 60;
        settings.IsometricSettings.ShadowStrength = 30;
        settings.IsometricSettings.UseShadows = false;
        settings.IsometricSettings.UseVariants = true;
        settings.IsometricSettings.FlatShadingStyle = FlatShadingStyle.FixedResolution;
        settings.IsometricSettings.ShadowMapMode = BlockModelShadowMapMode.BlockLight;
        
        // The cast to int truncates toward zero after scaling, so a factor of 0.755 becomes 75.5
        // and is stored as 75.
        settings.HighlightSettings.MapContrastAdjustment = (int)(TerrainRendererOptions.Default.HighlightContrastFactor * 100);
        settings.HighlightSettings.MapSaturation = (int)(TerrainRendererOptions.Default.HighlightSaturationFactor * 100);
        settings.HighlightSettings.MapLightnessAdjustment = (int)(TerrainRendererOptions.Default.HighlightLightnessFactor * 100);


        return settings;
    }

    /// <summary>
    /// Each sub-settings object is created through the factory, so none of them is null on the
    /// returned object. Only DataPackSettings.IsEnabled and RendererSettings.TransparentUnderground
    /// are set to true here.
    /// </summary>
    public static IWorkspaceMapSettings GetEmptySettings(IFactory factory)
    {
        var settings = factory.Create<IWorkspaceMapSettings>();
        settings.SlicerSettings = factory.Create<ISlicerSettings>();
        settings.DataPackSettings = factory.Create<IDataPackSettings>();
        settings.HighlightSettings = factory.Create<Peltafen.Core.Model.Workspaces.Highlight.IHighlightSettings>();
        settings.BlockFilterSettings = factory.Create<IBlockFilterSettings>();
        settings.RendererSettings = factory.Create<IRendererSettings>();
        settings.StylesheetSettings = factory.Create<IStylesheetSettings>();
        settings.IsometricSettings = factory.Create<IIsometricSettings>();
        settings.DataPackSettings.IsEnabled = true;
        settings.RendererSettings.TransparentUnderground = true;
        return settings;
    }

    /// <summary>
    /// Call only after CreateAsync has completed. Before that MapEngine and LevelEngine are null,
    /// and the ! accesses below throw. Changing any serialized setting, any stylesheet, or any tag
    /// selector changes the result.
    /// </summary>
    public string GetVersionHash()
    {
        StringBuilder hashBuilder = new(); //Builder for string representation
        hashBuilder.Append(Factory.SerializeToJson(Settings)); // Get string from idm object

        foreach (IStylesheet stylesheet in MapEngine!.StyleGenerator.Stylesheets)
            hashBuilder.Append(Factory.SerializeToJson(stylesheet)); // Remember that even when you change data at the same source, it will be put in the hash

        // Include blockstate JSON indentifiers (that are connected to tags) in the hash
        // This is so that when a user has two instances with the same block tags, but different tag usages (the config inside those tags=>blockstate assignments) it will not overwrite each other in cache
        string blockTagSourceIdentifiers = string.Join(";", LevelEngine!.BlockTagRegistry.GetTags().Select(t => $"{t.Name}={t.Selector}"));
        // The tag list is hashed on its own first, so the outer string grows by a fixed 64
        // uppercase hex characters no matter how many tags there are.
        var blockTagSourceIdentifiersHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(blockTagSourceIdentifiers)));
        hashBuilder.Append(blockTagSourceIdentifiersHash);

        // SHA-256 gives 32 bytes, so the key is always 64 uppercase hex characters, however long
        // the serialized settings are.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(hashBuilder.ToString()))); // Hash total string to conserve memory usage for tile caches
    }

    /// <summary>
    /// Runs the same three steps in the same order as CreateAsync. Each step keeps its existing
    /// object unless its inputs changed.
    /// </summary>
    public async Task ReloadStylesheetsAsync(CancellationToken cancellationToken)
    {
        await RecreateLevelEngineIfNeededAsync(cancellationToken).ConfigureAwait(false);
        await RecreateSliceGeneratorBlockStateSettingsProviderIfNeededAsync(cancellationToken).ConfigureAwait(false);
        await RecreateMapEngineIfNeededAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A second Dispose throws ObjectDisposedException instead of doing nothing. CompareExchange
    /// lets only the first caller through.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) != 0)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        _cachedRegion?.Dispose();
        // The map engine goes before the level engine it was created from.
        MapEngine?.Dispose();
        LevelEngine?.Dispose();
    }

    /// <summary>
    /// Given to the slice provider as its filter callback. IsEnabled is read on every call instead
    /// of being captured, and the int is looked up in the block registry as a block-state index
    /// before the stored expression is evaluated.
    /// </summary>
    private bool BlockFilterFunction(int blockState)
    {
        if (!Settings!.BlockFilterSettings.IsEnabled || _blockFilterExpression == null)
        {
            return false;
        }

        IBlockState blockStateObject = World.Registry.BlockRegistry.GetBlockState(blockState);
        return LevelEngine!.BlockStateExpressionEvaluator.Match(_blockFilterExpression, blockStateObject);
    }

    /// <summary>
    /// Joins the enabled predefined filters and the quick filter text, wrapping each in parentheses
    /// and separating them with commas. For example, one enabled predefined filter "a" and quick
    /// text " b " give "(a),(b)".
    /// </summary>
    private ParsedExpression? BuildBlockFilterExpression()
    {
        if (!Settings!.BlockFilterSettings.IsEnabled)
        {
            return null;
        }

        StringBuilder filterText = new();

        foreach (var predefinedFilter in Settings.BlockFilterSettings.PredefinedFilters)
        {
            // An entry is used only if it is switched on, its key exists in
            // PredefinedFilters.Filters, and its expression is not empty; any other entry is
            // skipped.
            if (predefinedFilter.Value && PredefinedFilters.Filters.TryGetValue(predefinedFilter.Key, out var predefinedFilterExpression) && !string.IsNullOrEmpty(predefinedFilterExpression))
            {
                if (filterText.Length != 0)
                {
                    filterText.Append(',');
                }

                filterText.Append("(" + predefinedFilterExpression + ")");
            }
        }

        // Trimming means quick text made only of whitespace adds nothing.
        var quickFilterText = Settings.BlockFilterSettings.QuickFilterText?.Trim();
        if (!string.IsNullOrEmpty(quickFilterText))
        {
            if (filterText.Length != 0)
            {
                filterText.Append(',');
            }

            filterText.Append("(" + quickFilterText + ")");
        }

        var result = filterText.ToString();

        // Returns null when no part was added, so filtering is treated as off instead of parsing
        // an empty expression.
        if (string.IsNullOrWhiteSpace(result))
        {
            return null;
        }

        // Block names in the text are parsed against the world's default namespace.
        var expression = ExpressionParser.Parse(result.AsMemory(), World.DefaultNamespace);

        // Resolving needs LevelEngine, which is why this method is only called from the provider
        // step, after the level engine step.
        LevelEngine!.BlockExpressionResolver.ResolveExpression(expression);
        return expression;
    }

    /// <summary>
    /// Picks the asset files by world type: Bedrock gets both the resource pack and the Java client
    /// jar, Java gets only the jar, Hytale gets only its assets, and other types get none.
    /// </summary>
    private async Task RecreateLevelEngineIfNeededAsync(CancellationToken cancellationToken)
    {
        var levelEngineOptions = new LevelEngineOptions
        {
            UseDatapacks = Settings!.DataPackSettings.IsEnabled,
            UseDatapackTextureAverageColors =
                Settings!.DataPackSettings.LoadTextureAverageColors,
            BedrockVanillaResourcePackFileName = World.Type == WorldType.Bedrock ? _bedrockVanillaResourcePackFileName : null,
            JavaClientJarFileName = (World.Type is WorldType.Java or WorldType.Bedrock) ? _javaClientJarFileName : null,
            HytaleVanillaAssetsFileName = World.Type == WorldType.Hytale ? _hytaleVanillaAssetsFileName : null,
        };

        // The engine is rebuilt when it is missing or when the != check reports that its options
        // differ from the ones just computed.
        if (LevelEngine == null || LevelEngine.Options != levelEngineOptions)
        {
            LevelEngine?.Dispose();
            // Cleared before awaiting creation, so if CreateEngineAsync throws, LevelEngine is
            // left null instead of pointing at the disposed engine.
            LevelEngine = null;
            LevelEngine = await LevelEngineFactory.CreateEngineAsync(WorkspaceDimension.WorkspaceLevel.World, WorkspaceDimension.WorkspaceLevel.Factory, levelEngineOptions, Logger, cancellationToken).ConfigureAwait(false);
        }

        // Runs even when the engine was kept, so a changed UnknownBlocksAs name is registered and
        // has its tag associations generated for both its block index and its block-state index.
        if (!string.IsNullOrWhiteSpace(Settings!.RendererSettings!.UnknownBlocksAs))
        {
            IBlockState unknownBlockState = World.Registry.BlockRegistry.GetOrAddEmptyBlockState(Settings!.RendererSettings!.UnknownBlocksAs);
            await LevelEngine!.BlockTagAssociations.EnsureGenerated(new int[] { unknownBlockState.Block.Index }).ConfigureAwait(false);
            await LevelEngine!.BlockStateTagNameAssociations.EnsureGenerated(new int[] { unknownBlockState.Index }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Besides an options mismatch, a different LevelEngine instance also forces a new map engine,
    /// because the old one was created from the replaced level engine.
    /// </summary>
    private async Task RecreateMapEngineIfNeededAsync(CancellationToken cancellationToken)
    {
        var mapEngineOptions = new MapEngineOptions()
        {
            AltitudeMax = Settings!.RendererSettings.AltitudeMax,
            AltitudeMin = Settings!.RendererSettings.AltitudeMin,
            AltitudeMountain = Settings!.RendererSettings.AltitudeMountain,
            AltitudeSea = Settings!.RendererSettings.AltitudeSea,
            StylesheetSettings = Settings!.StylesheetSettings.Settings.AsReadOnly(),
        };
        if (MapEngine == null || MapEngine.Options != mapEngineOptions || MapEngine.LevelEngine != LevelEngine)
        {
            MapEngine?.Dispose();
            MapEngine = null;
            MapEngine = await MapEngineFactory.CreateEngineAsync(LevelEngine!, WorkspaceDimension, WorkspaceDimension.Factory, mapEngineOptions, Logger).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(Settings!.RendererSettings!.UnknownBlocksAs))
        {
            IBlockState unknownBlockState = WorkspaceDimension.WorkspaceLevel.World.Registry.BlockRegistry.GetOrAddEmptyBlockState(Settings!.RendererSettings!.UnknownBlocksAs);
            await MapEngine!.StyleProvider.EnsureAccessible(new int[] { unknownBlockState.Block.Index }, new int[] { unknownBlockState.Index }, null).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each numeric option is taken from the current settings, then from DefaultSettings, then from
    /// a fixed value. If both are null, ShadowWaterOpacity becomes 10.0. Flowing-water replacement
    /// is forced to false for world types other than Java and Hytale.
    /// </summary>
    private async Task RecreateSliceGeneratorBlockStateSettingsProviderIfNeededAsync(CancellationToken cancellationToken)
    {
        var options = new SliceGeneratorBlockStateSettingsProviderOptions
        {
            ReplaceFlowingWater = World.Type is WorldType.Java or WorldType.Hytale ? (Settings.SlicerSettings.ReplaceFlowingWater ?? DefaultSettings!.SlicerSettings.ReplaceFlowingWater ?? true) : false,
            ShadowWaterOpacity = Settings.RendererSettings.ShadowWaterOpacity ?? DefaultSettings!.RendererSettings.ShadowWaterOpacity ?? 10.0,
            ShadowFoliageOpacity = Settings.RendererSettings.ShadowFoliageOpacity ?? DefaultSettings!.RendererSettings.ShadowFoliageOpacity ?? 40.0,
        };



        // Built before the comparison so that a change in filter text or in the enabled filters
        // counts as a reason to rebuild.
        var blockFilterExpression = BuildBlockFilterExpression();

        // The provider is kept only if its options, its three tag objects from LevelEngine, and
        // the filter expression all match. A new level engine therefore always forces a new
        // provider.
        if (SliceGeneratorBlockStateSettingsProvider is not null
            && options == SliceGeneratorBlockStateSettingsProvider.Options
            && SliceGeneratorBlockStateSettingsProvider.BlockTagRegistry == LevelEngine!.BlockTagRegistry
            && SliceGeneratorBlockStateSettingsProvider.BlockTagAssociations == LevelEngine!.BlockTagAssociations
            && SliceGeneratorBlockStateSettingsProvider.BlockStateTagNameAssociations == LevelEngine!.BlockStateTagNameAssociations
            && blockFilterExpression == _blockFilterExpression
        )
        {
            return;
        }

        // Stored before the provider is created, so BlockFilterFunction already sees the new
        // expression when the provider starts calling it.
        _blockFilterExpression = blockFilterExpression;
        SliceGeneratorBlockStateSettingsProvider = new(World.Registry.BlockRegistry, LevelEngine!.BlockTagRegistry, LevelEngine!.BlockTagAssociations, LevelEngine!.BlockStateTagNameAssociations, options, Logger, BlockFilterFunction);
        // Initialization has to finish before any block states are generated, and air is then
        // generated first.
        await SliceGeneratorBlockStateSettingsProvider.InitializeAsync().ConfigureAwait(false);
        await SliceGeneratorBlockStateSettingsProvider.EnsureGenerated(new int[] { World.Registry.BlockRegistry.Air.Index }).ConfigureAwait(false);
    }
}
