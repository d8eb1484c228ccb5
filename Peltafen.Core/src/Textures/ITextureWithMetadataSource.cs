/*
 * Like the texture source, but yields IRef-wrapped textures that carry their transparency flag.
 */
using Peltafen.Common;

namespace Peltafen.Core.Textures;

public interface ITextureWithMetadataSource : IDisposable
{
    Task<IRef<ITextureWithMetadata>?> GetTextureImage(string textureName);
    bool HasTexture(string textureName);
}
