/*
 * Keeps the stylesheets, block and biome registries, and expression evaluators needed to build
 * terrain block styles. Apply merges one compiled style into a block's terrain style. It
 * overwrites only the fields the style actually specifies, so applying several styles in sequence
 * layers them, with later ones winning. Dispose does nothing.
 */
using System.Collections.Frozen;
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Render.Terrain.StyleGenerator;

public class TerrainRendererBlockStylesGenerator : IDisposable
{
    public TerrainRendererBlockStylesGenerator(
        IList<IStylesheet> stylesheets,
        IBlockExpressionSolver blockExpressionSolver,
        IBlockStateExpressionEvaluator blockStateExpressionEvaluator,
        IBiomeExpressionEvaluator biomeExpressionEvaluator,
        IBlockRegistry blockRegistry,
        IBiomeRegistry biomeRegistry)
    {
        Stylesheets = stylesheets;
        BlockStateExpressionEvaluator = blockStateExpressionEvaluator;
        BiomeExpressionEvaluator = biomeExpressionEvaluator;
        BlockRegistry = blockRegistry;
        BiomeRegistry = biomeRegistry;
        BlockExpressionSolver = blockExpressionSolver;
    }

    public IList<IStylesheet> Stylesheets { get; }
    public IBlockRegistry BlockRegistry { get; }
    public IBiomeExpressionEvaluator BiomeExpressionEvaluator { get; }
    public IBlockStateExpressionEvaluator BlockStateExpressionEvaluator { get; }
    public IBlockExpressionSolver BlockExpressionSolver { get; }
    public int MinWorldY { get; set; }
    public int MaxWorldY { get; set; }
    public IBiomeRegistry BiomeRegistry { get; }

    /// <summary>
    /// Each HasValue check skips fields the style leaves unset, so earlier values on terrain
    /// survive.
    /// </summary>
    public void Apply(CompiledStyle style, IBlock block, TerrainRendererBlockStyle terrain)
    {
        // A plain colour clears any elevation and depth gradients. Because the gradient checks
        // come after it, a style that sets a colour and a gradient together keeps its own
        // gradient.
        if (style.Color.HasValue)
        {
            terrain.BaseColor = style.Color.Value;
            terrain.ElevationColors = null;
            terrain.DepthColors = null;
        }

        if (style.ColorByElevation.HasValue)
        {
            terrain.ElevationColors = style.ColorByElevation.Value;
        }

        if (style.ColorByDepth.HasValue)
        {
            terrain.DepthColors = style.ColorByDepth.Value;
        }

        if (style.LightnessByElevation.HasValue)
        {
            terrain.ElevationLightnessAdjustments = style.LightnessByElevation.Value;
        }

        if (style.LightnessByDepth.HasValue)
        {
            terrain.DepthLightnessAdjustments = style.LightnessByDepth.Value;
        }

        if (style.UseBiomeFoliageTint.HasValue)
        {
            terrain.UseBiomeFoliageTint = style.UseBiomeFoliageTint.Value;
        }

        if (style.UseBiomeGrassTint.HasValue)
        {
            terrain.UseBiomeGrassTint = style.UseBiomeGrassTint.Value;
        }

        if (style.UseBiomeWaterTint.HasValue)
        {
            terrain.UseBiomeWaterTint = style.UseBiomeWaterTint.Value;
        }

        if (style.TextureTint.HasValue)
        {
            terrain.TextureTint = style.TextureTint.Value;
        }

        // Apply effects
        if (style.Effects is { Count: > 0 })
        {
            // Effects are applied in list order, so a later effect of the same kind overwrites an
            // earlier one. Effect types other than saturation and lightness are ignored.
            for (var i = 0; i < style.Effects.Count; i++)
            {
                switch (style.Effects[i])
                {
                    case IStylesheetAdjustSaturationEffect adjustSaturation:
                        terrain.AdjustSaturationFactor = adjustSaturation.Factor;
                        break;
                    case IStylesheetAdjustLightnessEffect adjustLightness:
                        terrain.AdjustLightnessFactor = adjustLightness.Factor;
                        break;
                }
            }
        }
    }

    public void Dispose()
    {
    }
}
