/*
 * Writes and reads tiles and standalone images in PNG, JPEG, TIFF, PBM, BMP, WebP and QOI. The
 * format is fixed per instance for tile serialization. For file saves, the format is given by the
 * caller or taken from the file extension. Encoders are built per call from ImageFormatSettings: a
 * field that is null, or a null settings object, falls back to DefaultSettings. QOI goes through a
 * separate SIMD codec on raw pixel bytes rather than an ImageSharp encoder.
 */
using Microsoft.Extensions.ObjectPool;
using Sdcb.SimdCodecs.Abstractions;
using Sdcb.SimdCodecs.Qoi;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Pbm;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Webp;
using System;
using System.IO;
using System.Threading.Tasks;
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles.ImageSharp;

/// <summary>
/// Implementation of ITileSerializer that supports loading and saving of various image formats
/// </summary>
public class ImageSharpSerializer(ImageFormat imageFormat, ImageFormatSettings? imageFormatSettings = null) : ITileSerializer<ImageSharpTile>
{
    /// <summary>
    /// Built once from the ImageSharp encoders' own defaults, with WebP set to lossless. Every
    /// Get*Encoder method falls back to it.
    /// </summary>
    public static ImageFormatSettings DefaultSettings { get; } = ImageFormatSettings.GetDefault();

    public ImageFormatSettings? ImageFormatSettings { get; set; } = imageFormatSettings;
    public ImageFormat ImageFormat { get; } = imageFormat;

    public async Task SerializeTileAsync(ImageSharpTile tile, Stream stream, ImageFormatSettings? settings = null)
    {
        // Settings passed to this call take precedence over the instance's settings. If both are
        // null, every encoder field comes from DefaultSettings.
        settings ??= ImageFormatSettings;

        switch (ImageFormat)
        {
            case ImageFormat.Png:
                await tile.Image.SaveAsPngAsync(stream, GetPngEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Jpeg:
                await tile.Image.SaveAsJpegAsync(stream, GetJpegEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Tiff:
                await tile.Image.SaveAsTiffAsync(stream, GetTiffEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Pbm:
                await tile.Image.SaveAsPbmAsync(stream, GetPbmEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Bmp:
                // BMP is written with the library's default encoder, so no settings apply.
                await tile.Image.SaveAsBmpAsync(stream).ConfigureAwait(false);
                break;
            case ImageFormat.Webp:
                await tile.Image.SaveAsWebpAsync(stream, GetWebpEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Qoi:
                // QOI is encoded synchronously into the stream.
                SaveAsQoi(tile.Image, stream);
                break;
            // Any format value not listed above fails with an exception instead of writing
            // nothing.
            default: throw new Exception($"Image format \"{ImageFormat}\" not supported");
        }
    }

    public async Task<ImageSharpTile> DeserializeTileAsync(Stream stream, IntPoint tilePoint, int tileSize)
    {
        // The image is always loaded as Bgra32, whatever format the stream holds. The returned
        // tile owns the image.
        var image = await Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Bgra32>(stream).ConfigureAwait(false);

        var tile = new ImageSharpTile(tilePoint, tileSize, image);

        return tile;
    }

    /// <summary>
    /// PNG and QOI always keep alpha. WebP keeps alpha only when its file format is lossless. JPEG,
    /// TIFF, PBM and BMP return false here.
    /// </summary>
    public static bool SupportsTransparency(ImageFormat imageFormat, ImageFormatSettings settings)
    {
        switch (imageFormat)
        {
            case ImageFormat.Png:
            case ImageFormat.Qoi:
                return true;
            case ImageFormat.Webp when settings.WebpFileFormat == WebpFileFormatType.Lossless:
                return true;
        }
        return false;
    }

    public static ImageFormat GetImageFormatForExtension(string? extension)
    {
        // A missing or blank extension selects JPEG.
        if (String.IsNullOrWhiteSpace(extension))
            return ImageFormat.Jpeg;

        // Matching ignores case, so ".PNG" gives Png. Both ".jpg" and ".jpeg", and both ".tif" and
        // ".tiff", map to one format. Any other extension throws.
        switch (extension.ToLowerInvariant())
        {
            case ".png": return ImageFormat.Png;
            case ".jpg": return ImageFormat.Jpeg;
            case ".jpeg": return ImageFormat.Jpeg;
            case ".tiff": return ImageFormat.Tiff;
            case ".tif": return ImageFormat.Tiff;
            case ".pbm": return ImageFormat.Pbm;
            case ".bmp": return ImageFormat.Bmp;
            case ".webp": return ImageFormat.Webp;
            case ".qoi": return ImageFormat.Qoi;
            default: throw new Exception("Unknown image file format \"" + extension + "\"");
        }
    }

    public static async Task SaveImageToFileAsync(Image<SixLabors.ImageSharp.PixelFormats.Bgra32> image, string imageFileName, ImageFormat imageFormat, ImageFormatSettings? settings = null)
    {
        // The parent directory is created first. A bare file name has no directory part and skips
        // this step.
        var fileParent = Path.GetDirectoryName(imageFileName);
        if (!string.IsNullOrEmpty(fileParent))
            Directory.CreateDirectory(fileParent);

        switch (imageFormat)
        {
            case ImageFormat.Png:
                await image.SaveAsPngAsync(imageFileName, GetPngEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Jpeg:
                await image.SaveAsJpegAsync(imageFileName, GetJpegEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Tiff:
                await image.SaveAsTiffAsync(imageFileName, GetTiffEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Pbm:
                await image.SaveAsPbmAsync(imageFileName, GetPbmEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Bmp:
                await image.SaveAsBmpAsync(imageFileName).ConfigureAwait(false);
                break;
            case ImageFormat.Webp:
                await image.SaveAsWebpAsync(imageFileName, GetWebpEncoder(settings)).ConfigureAwait(false);
                break;
            case ImageFormat.Qoi:
                // The file is created or overwritten, then closed once the QOI bytes are written.
                await using (var file = File.Create(imageFileName))
                    SaveAsQoi(image, file);
                break;
            default: throw new Exception($"Image format \"{imageFormat}\" not supported");
        }
    }

    private static void SaveAsQoi(Image<SixLabors.ImageSharp.PixelFormats.Bgra32> image, Stream stream)
    {
        // The buffer holds 4 bytes per pixel in Bgra32 order, which matches the format passed to
        // the QOI encoder. A 10 × 10 image needs 400 bytes.
        var pixels = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(pixels);
        QoiEncoder.Encode(pixels, image.Width, image.Height, PixelFormat.Bgra32, stream);
    }

    public static PngEncoder GetPngEncoder(ImageFormatSettings? settings)
    {
        return new PngEncoder()
        {
            CompressionLevel = settings?.PngCompressionLevel ?? DefaultSettings.PngCompressionLevel!.Value
        };
    }

    public static JpegEncoder GetJpegEncoder(ImageFormatSettings? settings)
    {
        return new JpegEncoder()
        {
            Quality = settings?.JpegQuality ?? DefaultSettings.JpegQuality!.Value
        };
    }

    public static TiffEncoder GetTiffEncoder(ImageFormatSettings? settings)
    {
        // TIFF output uses the library defaults and ignores the settings.
        return new TiffEncoder();
    }

    public static PbmEncoder GetPbmEncoder(ImageFormatSettings? settings)
    {
        // PBM output is always written as RGB, whatever the settings hold.
        return new PbmEncoder()
        {
            ColorType = PbmColorType.Rgb
        };
    }
    public static WebpEncoder GetWebpEncoder(ImageFormatSettings? settings)
    {
        // Each field falls back on its own. Settings holding only WebpQuality = 90 get quality 90
        // and every other value, including the lossless file format, from DefaultSettings.
        return new WebpEncoder()
        {
            FileFormat = settings?.WebpFileFormat ?? DefaultSettings.WebpFileFormat!.Value,
            EntropyPasses = settings?.WebpEntropyPasses ?? DefaultSettings.WebpEntropyPasses!.Value,
            NearLossless = settings?.WebpNearLossless ?? DefaultSettings.WebpNearLossless!.Value,
            NearLosslessQuality = settings?.WebpNearLosslessQuality ?? DefaultSettings.WebpNearLosslessQuality!.Value,
            Quality = settings?.WebpQuality ?? DefaultSettings.WebpQuality!.Value,
            SpatialNoiseShaping = settings?.WebpSpatialNoiseShaping ?? DefaultSettings.WebpSpatialNoiseShaping!.Value,
            UseAlphaCompression = settings?.WebpUseAlphaCompression ?? DefaultSettings.WebpUseAlphaCompression!.Value,
            Method = settings?.WebpMethod ?? DefaultSettings.WebpMethod!.Value,
        };
    }

    public static async Task SaveImageToFileAsync(Image<SixLabors.ImageSharp.PixelFormats.Bgra32> image, string imageFileName, ImageFormatSettings? settings = null)
    {
        // The format comes from the extension: "maps/tile.webp" gives WebP, and a name with no
        // extension gives JPEG.
        var ext = Path.GetExtension(imageFileName);
        var format = GetImageFormatForExtension(ext);

        await SaveImageToFileAsync(image, imageFileName, format, settings).ConfigureAwait(false);
    }
}
