/*
 * Holds the settings for one image map export as plain settable properties. Only the image format
 * settings start with a default, so the strings stay null, the numbers zero and the flags false
 * until a caller assigns them.
 */
using Peltafen.Core.Tiles.ImageSharp;
using Peltafen.Geometry;

namespace Peltafen.WebExport;

public class ImageMapExportOptions
{
	/// <summary>
	/// The initializer runs GetDefault once for each new options object.
	/// </summary>
	public ImageFormatSettings ImageFormatSettings { get; set; } = ImageFormatSettings.GetDefault();

	public string LevelPath { get; set; }

	public BlockRect AreaRect { get; set; }

	public string OutputFileName { get; set; }

	public int Zoom { get; set; }

	public bool Trim { get; set; }

	public string DimensionId { get; set; }

	public bool IgnoreErrors { get; set; }

	public string BackgroundColor { get; set; }

	public string JavaClientJarFileName { get; set; }

	public string BedrockVanillaResourcePackFileName { get; set; }
}
