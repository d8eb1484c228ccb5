using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Textures;

namespace Peltafen.Project.GamePacks.Java;

/// <summary>The extension forms the pack loaders call.</summary>
public static class JavaPackExtensions
{
    /// <summary>
    /// Gives pack lookups the namespaced form their dictionary keys use.
    /// </summary>
    public static string? WithDefaultNamespace(this string? name) => NamespaceParser.WithDefaultNamespace(name, "minecraft");

    public static Rgb24? GetAverageColor(this Image<Rgba32> texture) => ImageUtils.GetAverageColor(texture);

    public static bool IsTintable(this Image<Rgba32> texture) => ImageUtils.IsTintable(texture);

    /// <summary>
    /// Alpha is fixed at 255, so the result is always fully opaque.
    /// </summary>
    public static Rgba32 ToRgba32(this Rgb24 color) => new(color.R, color.G, color.B, 255);
}
