using System.Collections.Concurrent;
using Peltafen.Core.BlockModelRender.ImageSource;
using Peltafen.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Textures;

public class CachingTextureSource : ITextureWithMetadataSource
{
    private readonly IRef<ITextureSource> _source;

    private readonly AsyncSingletonRefCache<string, ITextureWithMetadata> _cache = new AsyncSingletonRefCache<string, ITextureWithMetadata>();

    public CachingTextureSource(IRef<ITextureSource> source)
    {
        _source = source.Clone();
    }

    public void Dispose()
    {
        _cache.Dispose();
        _source.Dispose();
    }

    public Task<IRef<ITextureWithMetadata>?> GetTextureImage(
        string textureName)
    {
        return _cache.GetOrLoadAsync(textureName, async (name, token) =>
            GetTextureWithMetadata(
                await _source.Item.GetTextureImage(name)
                    .ConfigureAwait(false)));
    }

    private IRef<ITextureWithMetadata>? GetTextureWithMetadata(
        IRef<Image<Rgba32>>? image)
    {
        if (image == null)
        {
            return null;
        }

        var textureWithMetaData =
            (ITextureWithMetadata) new TextureWithMetadata(image,
                ImageUtils.HasTransparency(image.Value.Item));
        
        return RefCountable.Create(textureWithMetaData);
    }

    public bool HasTexture(string textureName)
    {
        if (_cache.ContainsKey(textureName))
        {
            return true;
        }

        return _source.Item.HasTexture(textureName);
    }
}
