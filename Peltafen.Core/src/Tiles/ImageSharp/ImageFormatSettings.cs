using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;

namespace Peltafen.Core.Tiles.ImageSharp;

/// <summary>
/// Settings for a specific image format
/// </summary>
/// <remarks>
/// Most things are nullable to allow default values in instances to be populated with defaults from the ImageSharp library
/// </remarks>
public class ImageFormatSettings
{
    public PngCompressionLevel? PngCompressionLevel { get; set; }
    public int? JpegQuality { get; set; }
    public WebpFileFormatType? WebpFileFormat { get; set; }
    public int? WebpQuality { get; set; }
    public WebpEncodingMethod? WebpMethod { get; set; }
    public bool? WebpUseAlphaCompression { get; set; }
    public int? WebpEntropyPasses { get; set; }
    public int? WebpSpatialNoiseShaping { get; set; }
    public bool? WebpNearLossless { get; set; }
    public int? WebpNearLosslessQuality { get; set; }

    /// <summary>
    /// Get the default settings of the ImageSharp encoders
    /// </summary>
    public static ImageFormatSettings GetDefault()
    {
        // Every property is filled in below, so callers get no nulls from this method, unlike a
        // plain new instance.
        var settings = new ImageFormatSettings();
        var jpegEncoder = new JpegEncoder();
        settings.JpegQuality = jpegEncoder.Quality;

        var pngEncoder = new PngEncoder();
        settings.PngCompressionLevel = pngEncoder.CompressionLevel;

        var webpEncoder = new WebpEncoder();
        // File format and near-lossless are fixed here rather than copied from the encoder, so the
        // default WebP output is lossless.
        settings.WebpFileFormat = WebpFileFormatType.Lossless;
        settings.WebpQuality = webpEncoder.Quality;
        settings.WebpMethod = webpEncoder.Method;
        settings.WebpUseAlphaCompression = webpEncoder.UseAlphaCompression;
        settings.WebpEntropyPasses = webpEncoder.EntropyPasses;
        settings.WebpSpatialNoiseShaping = webpEncoder.SpatialNoiseShaping;
        settings.WebpNearLossless = false;
        settings.WebpNearLosslessQuality = webpEncoder.NearLosslessQuality;

        return settings;
    }
}
