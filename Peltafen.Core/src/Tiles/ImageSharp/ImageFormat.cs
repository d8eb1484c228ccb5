/*
 * Image formats known to the ImageSharp tile code; Png is zero and so the default value.
 */
namespace Peltafen.Core.Tiles.ImageSharp;

public enum ImageFormat
{
    Png,
    Jpeg,
    Bmp,
    Webp,
    Qoi,
    Tiff,
    Pbm
}
