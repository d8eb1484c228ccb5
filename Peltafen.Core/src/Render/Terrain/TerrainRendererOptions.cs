/*
 * Collects the settings a terrain render uses: the vertical world bounds and the sun's position.
 * It also holds shadow strength and opacities, and water visibility, blending, darkening and
 * shading ranges. The rest covers glass and barrier opacity, highlight factors, feature switches
 * and heightmap colour choices. Most properties carry inline defaults; those without one take
 * their type's default value.
 */
using System.Linq;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.Core.Render.Terrain
{
    public class TerrainRendererOptions
    {

        /// <summary>
        /// Default is a settable static instance shared by every reader, so changing its properties
        /// affects all later uses. Its three heightmap colour sets come from HeightmapColors'
        /// built-in values, while other properties keep their initialisers.
        /// </summary>
        public static TerrainRendererOptions Default { get; set; } = new TerrainRendererOptions
        {
            HeightmapColors=HeightmapColors.DefaultHeightmapColors,
            WaterHeightmapColors=HeightmapColors.DefaultWaterHeightmapColors,
            WaterDepthmapColors=HeightmapColors.DefaultWaterDepthmapColors
        };

        /// <summary>
        /// The default vertical span is 384 - (-64) = 448 blocks.
        /// </summary>
        public int WorldMaxY { get; set; } = 384; // NEEDS TO BE EVEN!
        public int WorldMinY { get; set; } = -64; // NEEDS TO BE EVEN!
        public bool TransparentUnderground { get; set; }

        public double SunDirectionAngle { get; set; } = 120d; // Clock like position, from north counting clockwise
        public double SunAltitudeAngle { get; set; } = 45d; // Height above the horizon

        public bool NightMode { get; set; } = false;

        /// <summary>
        /// Shadows are off by default, and ShadowMode is left at its enum default.
        /// </summary>
        public bool UseShadows { get; set; } = false;
        public ShadowMode ShadowMode { get; set; }
        public double ShadowStrength { get; set; } = 0.4;
        public double ShadowWaterOpacity { get; set; } = 10; // percent, maps to 0.0 .. 1.0
        public double ShadowFoliageOpacity { get; set; } = 60; // percent, maps to 0.0 .. 1.0
        public bool ShadowOpacitySmoothing { get; set; } = true;

        public TerrainRendererBlockStyle UnknownBlockStyle { get; set; }

        public int WaterVisibilityRange { get; set; } = 12; // in blocks, use values as they are displayed in F3 menu
        public double WaterBlendingStrength { get; set; } = 30;  // percent [0..100]
        public int WaterBlendingFadeStart { get; set; }  // blocks [0..]
        public int WaterBlendingFadeRange { get; set; } = 12;  // blocks [0..]
        public double WaterDarkeningStrength { get; set; } = 50; // percent [0..100]
        public int WaterDarkeningStart { get; set; } = 6;   // blocks [0..]
        public int WaterDarkeningRange { get; set; } = 22;   // blocks [0..]
        public bool UseElevationShading { get; set; } = true;
        public double WaterShadingStrength { get; set; } = 50; // percent [0..100]
        public int WaterShadingFadeStart { get; set; } = 0;   // blocks [0..]
        public int WaterShadingFadeRange { get; set; } = 60;   // blocks [0..]

        public int GlassOpacity { get; set; } = 50; // Opacity [0..100]
        public int BarrierOpacity { get; set; } = 50; // Opacity [0..100]

        public bool InhabitedChunksOnly { get; set; }
        public bool HighlightMode { get; set; } = false;
        public double HighlightSaturationFactor { get; set; } = 0.1;
        public double HighlightLightnessFactor { get; set; } = 1.0;
        public double HighlightContrastFactor { get; set; } = 1.0;

        public bool UseCaveEnhancements { get; set; } = true;
        public bool UseBlockModels { get; set; }

        public ColoringMode ColoringMode { get; set; }
        public WaterHeightmapMode WaterHeightmapMode { get; set; }
        /// <summary>
        /// These three colour sets are nullable and stay null on a newly constructed instance,
        /// unlike on Default.
        /// </summary>
        public HeightmapColors? HeightmapColors { get; set; }
        public HeightmapColors? WaterHeightmapColors { get; set; }
        public HeightmapColors? WaterDepthmapColors { get; set; }
    }
}
