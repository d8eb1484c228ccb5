/*
 * Builds the terrain renderer's options from a workspace's renderer settings and optional
 * highlight settings. Nearly every option takes the setting's value when one is present and
 * otherwise falls back to TerrainRendererOptions.Default. A few options are derived rather than
 * copied: the unknown-block style is looked up through the block registry and style provider, the
 * altitude range falls back to the world dimension and is kept non-inverted, percentages are
 * scaled to fractions, and stylesheet gradients become HeightmapColors through
 * GenerateHeightmapColors.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core;

public static class RendererSettingsExtensions
{
    extension(IRendererSettings settings)
    {
        public TerrainRendererOptions ToRendererOptions(
            IHighlightSettings? highlightSettings,
            ITerrainRendererBlockStyleProvider styleProvider,
            TerrainRendererBlockStylesGenerator styleGenerator,
            IBlockRegistry blockRegistry,
            IWorldDimension worldDimension)
        {
            // Magenta fallback style, kept unless UnknownBlocksAs names a block for which the
            // style provider returns an overground style.
            var unknownBlockStyle = new TerrainRendererBlockStyle
            {
                BaseColor = new Rgba32(255, 0, 255)
            };

            if (string.IsNullOrWhiteSpace(settings.UnknownBlocksAs) == false)
            {
                // The block state's Index is the key for the style lookup on the next line, so a
                // named block is resolved to a state before its style is fetched.
                var unknownBlockState = blockRegistry.GetOrAddEmptyBlockState(settings.UnknownBlocksAs);
                unknownBlockStyle = styleProvider.GetOvergroundStyle(unknownBlockState.Index) ?? unknownBlockStyle;
            }

            // Altitude limits come from the settings when set and otherwise from the world
            // dimension, so an unset limit covers the dimension's full height.
            var minY = settings?.AltitudeMin ?? worldDimension.MinY;
            var maxY = settings?.AltitudeMax ?? worldDimension.MaxY;
            // An inverted range collapses to a single level. For example, min 100 and max 50
            // become min 100 and max 100.
            if (maxY < minY)
            {
                maxY = minY;
            }

            // ShadowStrength is a percentage clamped to 0.1 to 0.9: 95 becomes 0.9 and 5 becomes
            // 0.1. The default value passes through the same clamp. Each highlight factor is also
            // a percentage divided by 100, so a MapSaturation of 150 gives 1.5. Each default
            // factor is multiplied by 100 and then divided back, so it reaches the options
            // unchanged.
            var renderSettings = new TerrainRendererOptions
            {
                ColoringMode = settings?.ColoringMode ?? TerrainRendererOptions.Default.ColoringMode,
                WaterHeightmapMode = settings?.WaterHeightmapMode ?? TerrainRendererOptions.Default.WaterHeightmapMode,
                HeightmapColors = settings?.HeightmapGradient == null
                    ? TerrainRendererOptions.Default.HeightmapColors
                    : GenerateHeightmapColors(settings.HeightmapGradient, styleGenerator),
                WaterHeightmapColors = settings?.WaterHeightmapGradient == null
                    ? TerrainRendererOptions.Default.WaterHeightmapColors
                    : GenerateHeightmapColors(settings.WaterHeightmapGradient, styleGenerator),
                WaterDepthmapColors = settings?.WaterDepthmapGradient == null
                    ? TerrainRendererOptions.Default.WaterDepthmapColors
                    : GenerateHeightmapColors(settings.WaterDepthmapGradient, styleGenerator),
                NightMode = settings?.NightMode ?? TerrainRendererOptions.Default.NightMode,
                TransparentUnderground = settings?.TransparentUnderground ?? TerrainRendererOptions.Default.TransparentUnderground,
                UseShadows = settings?.Shadows ?? TerrainRendererOptions.Default.UseShadows,
                ShadowMode = settings?.ShadowMode ?? TerrainRendererOptions.Default.ShadowMode,
                SunDirectionAngle = settings?.SunDirectionAngle ?? TerrainRendererOptions.Default.SunDirectionAngle,
                SunAltitudeAngle = settings?.SunAltitudeAngle ?? TerrainRendererOptions.Default.SunAltitudeAngle,
                UnknownBlockStyle = unknownBlockStyle,
                ShadowStrength = Math.Max(Math.Min(settings?.ShadowStrength / 100d ?? TerrainRendererOptions.Default.ShadowStrength, 0.9),
                    0.1),
                ShadowFoliageOpacity = settings?.ShadowFoliageOpacity ?? TerrainRendererOptions.Default.ShadowFoliageOpacity,
                ShadowWaterOpacity = settings?.ShadowWaterOpacity ?? TerrainRendererOptions.Default.ShadowWaterOpacity,
                ShadowOpacitySmoothing = settings?.ShadowOpacitySmoothing ?? TerrainRendererOptions.Default.ShadowOpacitySmoothing,
                WaterVisibilityRange = settings?.WaterVisibilityRange ?? TerrainRendererOptions.Default.WaterVisibilityRange,
                WorldMinY = minY,
                WorldMaxY = maxY,
                InhabitedChunksOnly = settings?.InhabitedChunksOnly ?? TerrainRendererOptions.Default.InhabitedChunksOnly,
                UseBlockModels = settings?.UseBlockModels ?? TerrainRendererOptions.Default.UseBlockModels,
                HighlightMode = highlightSettings?.IsEnabled ?? TerrainRendererOptions.Default.HighlightMode,
                UseElevationShading = settings?.UseElevationShading ?? TerrainRendererOptions.Default.UseElevationShading,
                UseCaveEnhancements = settings?.UseCaveEnhancements ?? TerrainRendererOptions.Default.UseCaveEnhancements,
                WaterBlendingStrength = settings?.WaterBlendingStrength ?? TerrainRendererOptions.Default.WaterBlendingStrength,
                WaterBlendingFadeStart = settings?.WaterBlendingFadeStart ?? TerrainRendererOptions.Default.WaterBlendingFadeStart,
                WaterBlendingFadeRange = settings?.WaterBlendingFadeRange ?? TerrainRendererOptions.Default.WaterBlendingFadeRange,
                WaterDarkeningStart = settings?.WaterDarkeningStart ?? TerrainRendererOptions.Default.WaterDarkeningStart,
                WaterDarkeningRange = settings?.WaterDarkeningRange ?? TerrainRendererOptions.Default.WaterDarkeningRange,
                WaterDarkeningStrength = settings?.WaterDarkeningStrength ?? TerrainRendererOptions.Default.WaterDarkeningStrength,
                WaterShadingStrength = settings?.WaterShadingStrength ?? TerrainRendererOptions.Default.WaterShadingStrength,
                WaterShadingFadeStart = settings?.WaterShadingFadeStart ?? TerrainRendererOptions.Default.WaterShadingFadeStart,
                WaterShadingFadeRange = settings?.WaterShadingFadeRange ?? TerrainRendererOptions.Default.WaterShadingFadeRange,
                GlassOpacity = settings?.GlassOpacity ?? TerrainRendererOptions.Default.GlassOpacity,
                BarrierOpacity = settings?.BarrierOpacity ?? TerrainRendererOptions.Default.BarrierOpacity,
                HighlightSaturationFactor = (highlightSettings?.MapSaturation ?? (TerrainRendererOptions.Default.HighlightSaturationFactor * 100)) / 100d,
                HighlightContrastFactor = (highlightSettings?.MapContrastAdjustment ?? (TerrainRendererOptions.Default.HighlightContrastFactor * 100)) / 100d,
                HighlightLightnessFactor = (highlightSettings?.MapLightnessAdjustment ?? (TerrainRendererOptions.Default.HighlightLightnessFactor * 100)) / 100d
            };

            return renderSettings;
        }
    }

    /// <summary>
    /// Turns a stylesheet gradient into a height-indexed color map. Steps are deduplicated by
    /// position, and DistinctBy keeps the first step at each position. The steps are then sorted in
    /// ascending order, and any color that fails to parse becomes magenta. An empty Steps list
    /// throws at steps[0].
    /// </summary>
    public static HeightmapColors GenerateHeightmapColors(
        IStylesheetGradient stylesheetGradient,
        TerrainRendererBlockStylesGenerator styleGenerator)
    {
        var steps = stylesheetGradient.Steps
            .DistinctBy(g => g.Position)
            .OrderBy(g => g.Position)
            .Select(g =>
            {
                var color = StylesheetCompilationContext.ParseColor(g.Color, out var rgba)
                    ? rgba
                    : new Rgba32(255, 0, 255);
                return (g.Position, color);
            })
            .ToList();

        // Casting to int truncates toward zero, so a step at -64.5 gives -64. The generated
        // gradient spans from the lowest step to the highest step.
        var minStep = (int)steps[0].Position;
        var maxStep = (int)steps[^1].Position;

        var heightmapColors = StylesheetCompilationContext.GenerateGradient<Rgba32>(steps, minStep, maxStep);
        // MinY records the lowest step position, which is the height at which the generated
        // ColorMap starts.
        return new HeightmapColors
        {
            ColorMap = heightmapColors,
            MinY = minStep
        };
    }
}
