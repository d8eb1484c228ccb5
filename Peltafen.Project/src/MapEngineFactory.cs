/*
 * Builds a MapEngine for one workspace dimension by collecting stylesheets, merging biome tints
 * and colors, compiling the styles and wiring a block style generator and provider. Stylesheets
 * join one list in a fixed order: datapack tint styles, JS stylesheets, datapack texture-average
 * styles, text colors, then text styles. Builder options are computed first; their clamped
 * altitudes and parsed settings feed the JS loader, and their min and max altitudes bound the
 * generator. Compiled selector and biome expressions are passed to the level engine's resolvers
 * before the generator and provider are created.
 */
using System.Diagnostics.CodeAnalysis;
using DynamicModel.Idm;
using Nito.Disposables.Internals;
using Serilog;
using Peltafen.Common;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Core.Render.Terrain.StyleProvider;
using Peltafen.Level.DataSources;
using Peltafen.Project.JsLoader.Builder;

namespace Peltafen.Project;

public static class MapEngineFactory
{
    public static async Task<IMapEngine> CreateEngineAsync(
        ILevelEngine levelEngine,
        WorkspaceDimension workspaceDimension,
        IFactory factory,
        MapEngineOptions options,
        ILogger logger)
    {
        var world = workspaceDimension.WorkspaceLevel.World;
        // Filled by LoadJsStylesheets and handed on to the engine unchanged.
        var stylesheetSettings = new List<StylesheetSetting>();
        var stylesheets = new List<IStylesheet>();
        var builder = GetStylesheetBuilderOptions(workspaceDimension, options);
        var dependencies = new List<string>();

        // Datapack tint styles are added before any JS stylesheet, so they sit first in the list
        // the compiler and generator receive.
        if (levelEngine.DatapackTintStyles is not null)
        {
            stylesheets.Add(CreateStylesheet(levelEngine.DatapackTintStyles, factory));
        }

        ConfigurationLoader.LoadJsStylesheets(
            factory,
            world.Type,
            stylesheets,
            stylesheetSettings,
            builder,
            dependencies,
            logger);

        // Texture-average styles need both option flags and a non-null style list; if any one is
        // missing they are left out.
        if (levelEngine.Options.UseDatapacks
            && levelEngine.Options.UseDatapackTextureAverageColors
            && levelEngine.DatapackTextureAverageStyles is not null)
        {
            stylesheets.Add(CreateStylesheet(levelEngine.DatapackTextureAverageStyles, factory));
        }

        stylesheets.AddRange(ConfigurationLoader.LoadTextColors(factory, world.Type, dependencies, logger));
        stylesheets.AddRange(ConfigurationLoader.LoadTextStyles(factory, world.Type, dependencies, logger));

        // One dictionary collects tints from the datapack, then from the stylesheets, then from
        // text files, in that order.
        var biomeTints = new Dictionary<string, TerrainRendererBiomeTints>();
        LoadDatapackBiomeTints(biomeTints, levelEngine.DatapackBiomeTints, options);
        // Runs only after every stylesheet has been added, so tints from all of them are seen.
        ConfigurationLoader.LoadStylesheetBiomeTints(stylesheets, biomeTints);
        ConfigurationLoader.LoadTextBiomeTints(world.Type, biomeTints, dependencies, logger);
        var biomeTintsSource = new DictionaryBiomeTintsSource(biomeTints);
        var biomeTintsProvider = new IndexedBiomeTintsProvider(world.Registry.BiomeRegistry, biomeTintsSource);

        var biomeColors = new Dictionary<string, string>();
        ConfigurationLoader.LoadTextBiomeColors(factory, world.Type, biomeColors, dependencies, logger);
        var biomeColorSource = new DictionaryBiomeColorSource(biomeColors);
        var biomeColorProvider = new IndexedBiomeColorProvider(world.Registry.BiomeRegistry, biomeColorSource);

        var compiler = new StylesheetCompiler();
        // ToList compiles once; the two loops below and the style provider all reuse this list.
        var compiledStyles = compiler.Compile(stylesheets, world.DefaultNamespace).ToList();

        // Every non-null selector is resolved against the level engine before the generator
        // exists; styles without a selector are skipped.
        foreach (var expression in compiledStyles.Select(s => s.Selector).WhereNotNull())
        {
            levelEngine.BlockExpressionResolver.ResolveExpression(expression);
        }

        foreach (var expression in compiledStyles.Select(s => s.Biome).WhereNotNull())
        {
            levelEngine.BiomeExpressionResolver.ResolveExpression(expression);
        }

        // The generator takes the uncompiled stylesheets, and its Y range comes from the altitudes
        // after ValidateAltitudes has clamped them.
        var styleGenerator = new TerrainRendererBlockStylesGenerator(
            stylesheets,
            levelEngine.BlockExpressionSolver,
            levelEngine.BlockStateExpressionEvaluator,
            levelEngine.BiomeExpressionEvaluator,
            world.Registry.BlockRegistry,
            world.Registry.BiomeRegistry)
        {
            MinWorldY = builder.Altitudes.Min,
            MaxWorldY = builder.Altitudes.Max,
        };

        var styleProvider = new TerrainRendererStyleProvider(
            compiledStyles,
            styleGenerator);

        return new MapEngine
        {
            Options = options,
            LevelEngine = levelEngine,
            StyleGenerator = styleGenerator,
            StyleProvider = styleProvider,
            BiomeTintsProvider = biomeTintsProvider,
            BiomeTintsSource = biomeTintsSource,
            BiomeColorSource = biomeColorSource,
            BiomeColorProvider = biomeColorProvider,
            StylesheetSettings = stylesheetSettings,
        };
    }

    /// <summary>
    /// The result is null only when styles is null; both callers check for null first, so in
    /// practice they always get a stylesheet.
    /// </summary>
    [return: NotNullIfNotNull(nameof(styles))]
    private static IStylesheet? CreateStylesheet(IReadOnlyList<IStyle>? styles, IFactory factory)
    {
        if (styles is null)
        {
            return null;
        }

        var stylesheet = factory.Create<IStylesheet>();
        stylesheet.Styles.AddRange(styles);
        return stylesheet;
    }

    /// <summary>
    /// Every altitude falls back to the dimension's value when the option is null, and is then
    /// clamped. Settings strings become typed values for the stylesheet builder.
    /// </summary>
    private static StylesheetBuilderOptions GetStylesheetBuilderOptions(WorkspaceDimension workspaceDimension, MapEngineOptions mapEngineOptions)
    {
        var builderOptions = new StylesheetBuilderOptions
        {
            DimensionId = workspaceDimension.WorldDimension.DimensionId,
            WorldType = workspaceDimension.WorkspaceLevel.World.Type,
        };

        builderOptions.Altitudes.Max =
            mapEngineOptions.AltitudeMax ?? workspaceDimension.WorldDimension.MaxY;
        builderOptions.Altitudes.Min =
            mapEngineOptions.AltitudeMin ?? workspaceDimension.WorldDimension.MinY;
        builderOptions.Altitudes.Mountain =
            mapEngineOptions.AltitudeMountain ?? workspaceDimension.WorldDimension.MountainY;
        builderOptions.Altitudes.Sea =
            mapEngineOptions.AltitudeSea ?? workspaceDimension.WorldDimension.SeaY;

        // Clamping runs after all four values are set, since Sea and Mountain are bounded by Min
        // and Max.
        ValidateAltitudes(builderOptions.Altitudes);

        // Values are matched case-insensitively: "TRUE" becomes true, "False" false, "null" null,
        // and anything else such as "42" stays the string "42". If no settings are given, the
        // result is an empty dictionary.
        builderOptions.SettingsValues = mapEngineOptions.StylesheetSettings?
            .ToDictionary(
                s => s.Key,
                s =>
                {
                    if (string.Equals(s.Value, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        return (object)true;
                    }
                    else if (string.Equals(s.Value, "false", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    else if (string.Equals(s.Value, "null", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    else
                    {
                        return s.Value;
                    }
                }) ?? [];

        return builderOptions;
    }

    /// <summary>
    /// Merges datapack tints into tints field by field: a field without a value leaves the existing
    /// one in place. A null source adds nothing.
    /// </summary>
    private static void LoadDatapackBiomeTints(
        Dictionary<string, TerrainRendererBiomeTints> tints,
        IReadOnlyDictionary<string, TerrainRendererBiomeTints>? source,
        MapEngineOptions options)
    {
        if (source is null)
        {
            return;
        }

        foreach (var (key, value) in source)
        {
            // A new tint object is stored rather than the source's, and only its set fields are
            // copied, so later writes to these entries do not reach the source's objects.
            if (!tints.TryGetValue(key, out var tint))
            {
                tint = new TerrainRendererBiomeTints();
                tints[key] = tint;
            }

            if (value.Foliage.HasValue)
            {
                tint.Foliage = value.Foliage;
            }

            if (value.Grass.HasValue)
            {
                tint.Grass = value.Grass;
            }

            if (value.Water.HasValue)
            {
                tint.Water = value.Water;
            }
        }
    }

    /// <summary>
    /// Forces Min ≤ Sea ≤ Mountain ≤ Max. For example, with Min -64, Max 320, Sea 400 and Mountain
    /// 100, Sea becomes 320 and Mountain becomes Max(320, Min(320, 100)) = 320.
    /// </summary>
    private static void ValidateAltitudes(StylesheetBuilderAltitudes altitudes)
    {
        // Max is raised to Min first; otherwise, with Min 10 and Max 0, the clamps below would
        // give Sea 10 but Mountain 0, below Sea.
        if (altitudes.Max < altitudes.Min)
        {
            altitudes.Max = altitudes.Min;
        }

        altitudes.Sea = Math.Max(altitudes.Min, Math.Min(altitudes.Max, altitudes.Sea));
        altitudes.Mountain = Math.Max(altitudes.Sea, Math.Min(altitudes.Max, altitudes.Mountain));
    }
}
