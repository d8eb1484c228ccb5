/*
 * Encodes and decodes ImageTile images with ImageSharp in the single format fixed at construction:
 * Png, Jpeg or Bmp, and any other value throws. The async instance methods push the blocking
 * encode or decode onto the thread pool with Task.Run. Static helpers choose a format from a file
 * extension and write an image to disk, creating its folder first; the extension-based overload
 * goes through GetImageFormatForExtension and then the explicit-format overload.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Core.Tiles.ImageSharp;

public class ImageSerializer : ITileSerializer<ImageTile>
{
    public ImageSerializer(ImageFormat imageFormat)
    {
        ImageFormat = imageFormat;
    }

    public ImageFormat ImageFormat { get; }

    /// <summary>
    /// Encoding runs on a pool thread; the caller keeps the stream, which is neither flushed nor
    /// closed here.
    /// </summary>
    public async Task SerializeTileAsync(ImageTile tile, Stream stream, ImageFormatSettings? settings = null)
    {
        await Task.Run(() =>
        {
            switch (ImageFormat)
            {
                case ImageFormat.Png:
                    tile.Image.SaveAsPng(stream);
                    break;
                case ImageFormat.Jpeg:
                    tile.Image.SaveAsJpeg(stream);
                    break;
                case ImageFormat.Bmp:
                    tile.Image.SaveAsBmp(stream);
                    break;
                default:
                    throw new Exception($"Image format \"{ImageFormat}\" not supported");
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Decodes into Bgra32 with the decoder for the configured format rather than detecting the
    /// format from the data, then wraps the image as a tile at tilePoint with tileSize.
    /// </summary>
    public async Task<ImageTile> DeserializeTileAsync(Stream stream, IntPoint tilePoint, int tileSize)
    {
        return await Task.Run(() =>
        {
            Image<Bgra32> image;

            switch (ImageFormat)
            {
                case ImageFormat.Png:
                    image = SixLabors.ImageSharp.Image.Load<Bgra32>(stream, new SixLabors.ImageSharp.Formats.Png.PngDecoder());
                    break;
                case ImageFormat.Jpeg:
                    image = SixLabors.ImageSharp.Image.Load<Bgra32>(stream, new SixLabors.ImageSharp.Formats.Jpeg.JpegDecoder());
                    break;
                case ImageFormat.Bmp:
                    image = SixLabors.ImageSharp.Image.Load<Bgra32>(stream, new SixLabors.ImageSharp.Formats.Bmp.BmpDecoder());
                    break;
                default:
                    throw new Exception($"Image format \"{ImageFormat}\" not supported");
            }

            return new ImageTile(tilePoint, tileSize, image);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Only PNG counts as keeping alpha; JPEG and BMP return false.
    /// </summary>
    public static bool SupportsTransparency(ImageFormat imageFormat)
    {
        return imageFormat == ImageFormat.Png;
    }

    public static ImageFormat GetImageFormatForExtension(string extension)
    {
        // A null, empty or whitespace extension falls back to JPEG, so a file name without an
        // extension is saved as JPEG.
        if (string.IsNullOrWhiteSpace(extension))
            return ImageFormat.Jpeg;

        // Matching is case-insensitive: ".PNG" gives Png, ".jpg" and ".jpeg" both give Jpeg, and
        // anything else, e.g. ".gif", throws.
        switch (extension.ToLowerInvariant())
        {
            case ".png":
                return ImageFormat.Png;
            case ".jpg":
                return ImageFormat.Jpeg;
            case ".jpeg":
                return ImageFormat.Jpeg;
            case ".bmp":
                return ImageFormat.Bmp;
            default:
                throw new Exception("Unknown image file format \"" + extension + "\"");
        }
    }

    public static void SaveImageToFile(Image<Bgra32> image, string imageFileName, ImageFormat imageFormat)
    {
        // Parent folders are created first so that opening the FileStream does not fail on a
        // missing folder.
        var directoryName = Path.GetDirectoryName(imageFileName);
        if (directoryName != null)
            Directory.CreateDirectory(directoryName);

        // FileMode.Create truncates an existing file, and the using block closes the stream even
        // when encoding throws.
        using (var fs = new FileStream(imageFileName, FileMode.Create))
        {
            switch (imageFormat)
            {
                case ImageFormat.Png:
                    image.SaveAsPng(fs);
                    break;
                case ImageFormat.Jpeg:
                    image.SaveAsJpeg(fs);
                    break;
                case ImageFormat.Bmp:
                    image.SaveAsBmp(fs);
                    break;
                default:
                    throw new Exception($"Image format \"{imageFormat}\" not supported");
            }
        }
    }

    /// <summary>
    ///     Save the image to a file. Determines image format based on extension
    /// </summary>
    public static void SaveImageToFile(Image<Bgra32> image, string imageFileName)
    {
        // The format comes from the name itself, e.g. "out/map.PNG" is written as PNG.
        var imageFormat = GetImageFormatForExtension(Path.GetExtension(imageFileName));
        SaveImageToFile(image, imageFileName, imageFormat);
    }
}
