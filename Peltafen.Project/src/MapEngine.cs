/*
 * Holds everything built for rendering one dimension's map: the level engine, the block style
 * generator and provider, biome tint and color lookups, and the stylesheet settings that were
 * loaded. MapEngineFactory fills every member once, at construction. Dispose releases only the
 * style generator.
 */
using DynamicModel.Idm;
using Nito.Disposables.Internals;
using Serilog;
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Project.JsLoader.Builder;

namespace Peltafen.Project;

public class MapEngine : IMapEngine
{
    public required MapEngineOptions Options { get; init; }

    public required ILevelEngine LevelEngine { get; init; }

    public required TerrainRendererBlockStylesGenerator StyleGenerator { get; init; }

    public required ITerrainRendererBlockStyleProvider StyleProvider { get; init; }

    public required ITerrainRendererBiomeTintsProvider BiomeTintsProvider { get; init; }

    public IBiomeTintsSource? BiomeTintsSource { get; init; }

    public IBiomeColorSource? BiomeColorSource { get; init; }

    public IndexedBiomeColorProvider? BiomeColorProvider { get; init; }

    public required IReadOnlyList<StylesheetSetting> StylesheetSettings { get; init; }

    /// <summary>
    /// The level engine and the biome sources are not disposed here; only the generator this object
    /// was handed is.
    /// </summary>
    public void Dispose()
    {
        StyleGenerator.Dispose();
    }
}
