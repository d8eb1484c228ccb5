/*
 * Holds one stylesheet rule after compilation: the selector that picks the blocks it applies to,
 * an optional biome condition, optional effects, and the style values to apply. The style
 * providers solve Selector for each block, treat a non-null Biome as making a matching style
 * biome-dependent, and use the two placement flags to split styles between the overground and
 * underground providers.
 */
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Stylesheets;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.Render.Terrain.StyleGenerator;

public class CompiledStyle
{
    public required ParsedExpression Selector { get; set; }
    public ParsedExpression? Biome { get; set; }
    public IList<IStylesheetEffect>? Effects { get; set; }

    // Style data
    public Optional<Rgba32?> Color { get; set; }
    /// <summary>
    /// The gradients hold one entry per Y level and clamp outside their range, so the first and
    /// last entries extend beyond it.
    /// </summary>
    public Optional<CompiledGradient<Rgba32>> ColorByElevation { get; set; }
    public Optional<CompiledGradient<double>> LightnessByElevation { get; set; }
    public Optional<CompiledGradient<Rgba32>> ColorByDepth { get; set; }
    public Optional<CompiledGradient<double>> LightnessByDepth { get; set; }
    /// <summary>
    /// Excluded from the overground provider when set; IsOvergroundOnly likewise excludes the style
    /// from the underground provider.
    /// </summary>
    public bool IsUndergroundOnly { get; set; }
    public bool IsOvergroundOnly { get; set; }
    public bool? UseBiomeFoliageTint { get; set; }
    public bool? UseBiomeGrassTint { get; set; }
    public bool? UseBiomeWaterTint { get; set; }
    public TextureTint? TextureTint { get; set; }
}
