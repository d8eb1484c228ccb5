using Peltafen.Common;

namespace Peltafen.Core.Textures;

public class NullTextureSource : ITextureWithMetadataSource
{
    public void Dispose()
    {
    }

    public Task<IRef<ITextureWithMetadata>?> GetTextureImage(string textureName)
    {
        return Task.FromResult<IRef<ITextureWithMetadata>?>(null);
    }

    public bool HasTexture(string textureName)
    {
        return false;
    }
}
