/*
 * Groups a level engine with the terrain style generator and style provider, the biome tint and
 * color sources, and the stylesheet settings used for map rendering. It is disposable.
 */
using System.Collections.Generic;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Project.JsLoader.Builder;

namespace Peltafen.Project;

public interface IMapEngine : IDisposable
{
    MapEngineOptions Options { get; }
    ILevelEngine LevelEngine { get; }
    TerrainRendererBlockStylesGenerator StyleGenerator { get; }
    ITerrainRendererBlockStyleProvider StyleProvider { get; }
    ITerrainRendererBiomeTintsProvider BiomeTintsProvider { get; }
    IBiomeTintsSource BiomeTintsSource { get; }
    IBiomeColorSource BiomeColorSource { get; }
    IndexedBiomeColorProvider BiomeColorProvider { get; }
    IReadOnlyList<StylesheetSetting> StylesheetSettings { get; }
}
