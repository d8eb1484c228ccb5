/*
 * Disposable texture that pairs a nullable IRef-wrapped RGBA image with a transparency flag.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.Textures;

public interface ITextureWithMetadata : IDisposable
{
    IRef<Image<Rgba32>>? TextureImage { get; }
    bool HasTransparency { get; }
}
