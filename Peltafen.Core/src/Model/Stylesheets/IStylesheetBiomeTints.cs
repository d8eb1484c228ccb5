/*
 * Maps a biome name to its foliage, grass and water tints, each held as a string.
 */
using DynamicModel.Idm;
using Peltafen.Core.Model.Workspaces;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetBiomeTints
{
    string BiomeName { set; get; }
    string FoliageTint { set; get; }
    string GrassTint { set; get; }
    string WaterTint { set; get; }
}
