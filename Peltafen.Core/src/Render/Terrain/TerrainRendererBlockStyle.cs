/*
 * Describes how one block type is coloured. It holds an optional flat base colour, depth and
 * elevation gradients for colour and lightness, saturation and lightness factors, biome tint
 * switches, and texture name, tint, rotation and flip settings.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.Core.Render.Terrain
{
    public class TerrainRendererBlockStyle
    {
        public Rgba32? BaseColor { get; set; }

        public StyleGenerator.CompiledGradient<Rgba32> DepthColors { get; set; }
        public StyleGenerator.CompiledGradient<double> DepthLightnessAdjustments { get; set; }
        public StyleGenerator.CompiledGradient<Rgba32> ElevationColors { get; set; }
        public StyleGenerator.CompiledGradient<double> ElevationLightnessAdjustments { get; set; }

        public double? AdjustSaturationFactor { get; set; }
        public double? AdjustLightnessFactor { get; set; }

        // Apply biome foliage tint to style
        public bool UseBiomeFoliageTint { get; set; }

        // Apply biome grass tint to style
        public bool UseBiomeGrassTint { get; set; }

        // Apply biome water tint to style
        public bool UseBiomeWaterTint { get; set; }

        public string TextureName { get; set; }
        public TextureTint TextureTint { get; set; }
        public int? TextureRotation { get; set; }
        public bool TextureRandomZFlip { get; set; }
        public bool TextureRandomXFlip { get; set; }
        public bool TextureRandomRotation { get; set; }

        /// <summary>
        /// A style counts as empty only with no base colour and neither colour gradient. Lightness
        /// gradients, factors, tint switches and texture settings alone do not make it non-empty.
        /// </summary>
        public bool IsEmpty => !BaseColor.HasValue && DepthColors == null && ElevationColors == null;
    }
}
