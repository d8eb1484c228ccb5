/*
 * A texture source that knows no textures: every lookup completes with null, and HasTexture
 * returns false.
 */
using Peltafen.Common;

namespace Peltafen.Core.Textures;

public class NullTextureSource : Isometric.ITextureWithMetadataSource
{
    public void Dispose()
    {
    }

    public Task<IRef<Isometric.ITextureWithMetadata>?> GetTextureImage(string textureName)
    {
        return Task.FromResult<IRef<Isometric.ITextureWithMetadata>?>(null);
    }

    public bool HasTexture(string textureName)
    {
        return false;
    }
}
