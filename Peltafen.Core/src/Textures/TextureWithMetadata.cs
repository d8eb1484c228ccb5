/*
 * Pairs an optional image reference with a transparency flag and owns that reference, disposing it
 * when the texture is disposed; a null image is allowed.
 */
using Peltafen.Common;
using SixLabors.ImageSharp;
using Rgba32 = SixLabors.ImageSharp.PixelFormats.Rgba32;

namespace Peltafen.Core.Textures;

public class TextureWithMetadata : ITextureWithMetadata
{
    public TextureWithMetadata(IRef<Image<Rgba32>>? textureImage,
        bool hasTransparency)
    {
        TextureImage = textureImage;
        HasTransparency = hasTransparency;
    }

    public IRef<Image<Rgba32>>? TextureImage { get; }
    public bool HasTransparency { get; }

    public void Dispose()
    {
        TextureImage?.Dispose();
    }
}
