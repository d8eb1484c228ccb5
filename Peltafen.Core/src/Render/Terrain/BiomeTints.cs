/*
 * Holds optional foliage, grass and water tint values as strings.
 */
using JetBrains.Annotations;

namespace Peltafen.Core.Render.Terrain;

public class BiomeTints
{
    public string? FoliageTint { get; set; }
    public string? GrassTint { get; set; }
    public string? WaterTint { get; set; }
}
