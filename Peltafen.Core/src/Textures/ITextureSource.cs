/*
 * Disposable async source of textures by name, returning a nullable IRef around an RGBA image,
 * plus a synchronous existence check.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.Textures;

public interface ITextureSource : IDisposable
{
    Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName);
    bool HasTexture(string textureName);
}
