/*
 * Holds web map export settings as plain settable properties, with no validation or logic of its
 * own. Unset strings stay null, unset numbers zero and unset flags false. Only the image format
 * and its settings get values when an instance is created.
 */
using Peltafen.Core.Tiles.ImageSharp;
using Peltafen.Geometry;

namespace Peltafen.WebExport
{
    public class WebMapExportOptions
    {
        public string LevelPath { get; set; }

        public BlockRect AreaRect { get; set; }

        public string OutputPath { get; set; }

        public bool Force { get; set; }

        public int MinZoom { get; set; }

        public int MaxZoom { get; set; }

        public string DimensionId { get; set; }

        public bool IgnoreErrors { get; set; }

        public string BackgroundColor { get; set; }

        public bool IncludePlayers { get; set; }

        public bool EnableGrid { get; set; }

        public bool ShowGrid { get; set; }

        public int CenterX { get; set; }

        public int CenterZ { get; set; }

        public string JavaClientJarFileName { get; set; }

        public string BedrockVanillaResourcePackFileName { get; set; }

        public ImageFormat ImageFormat { get; set; } = ImageFormat.Jpeg;

        /// <summary>
        /// GetDefault runs once for each new options object, during its construction.
        /// </summary>
        public ImageFormatSettings ImageFormatSettings { get; set; } = ImageFormatSettings.GetDefault();
    }
}
