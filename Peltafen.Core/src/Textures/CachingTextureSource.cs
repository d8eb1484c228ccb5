/*
 * Wraps a texture source and caches, per texture name, the loaded image with two flags: whether it
 * has partly transparent pixels and whether it is fully opaque. Loads go through the cache's
 * GetOrLoadAsync, and an image the source does not return stays null. The wrapper keeps its own
 * clone of the source reference and disposes it together with the cache.
 */
using System.Collections.Concurrent;
using Peltafen.Core.BlockModelRender.ImageSource;
using Peltafen.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Textures;

public class CachingTextureSource : Isometric.ITextureWithMetadataSource
{
    private readonly IRef<ITextureSource> _source;

    private readonly AsyncSingletonRefCache<string, Isometric.ITextureWithMetadata> _cache = new AsyncSingletonRefCache<string, Isometric.ITextureWithMetadata>();

    public CachingTextureSource(IRef<ITextureSource> source)
    {
        _source = source.Clone();
    }

    public void Dispose()
    {
        _cache.Dispose();
        _source.Dispose();
    }

    public Task<IRef<Isometric.ITextureWithMetadata>?> GetTextureImage(
        string textureName)
    {
        return _cache.GetOrLoadAsync(textureName, async (name, token) =>
            GetTextureWithMetadata(
                await _source.Item.GetTextureImage(name)
                    .ConfigureAwait(false)));
    }

    private IRef<Isometric.ITextureWithMetadata>? GetTextureWithMetadata(
        IRef<Image<Rgba32>>? image)
    {
        if (image == null)
        {
            return null;
        }

        var textureWithMetaData =
            (Isometric.ITextureWithMetadata) new Isometric.TextureWithMetadata(image,
                ImageUtils.HasTransparency(image.Value.Item), IsOpaque(image.Value.Item));
        
        return RefCountable.Create(textureWithMetaData);
    }

    /// <summary>
    /// Opaque means every pixel has alpha 255. A single fully transparent pixel makes this false,
    /// while HasTransparency, which ignores alpha 0, can stay false.
    /// </summary>
    private static bool IsOpaque(Image<Rgba32> image)
    {
        for (var y = 0; y < image.Height; y++)
            foreach (var pixel in image.DangerousGetPixelRowMemory(y).Span)
                if (pixel.A != 0xFF)
                    return false;
        return true;
    }

    public bool HasTexture(string textureName)
    {
        // A name already in the cache is known without asking the source.
        if (_cache.ContainsKey(textureName))
        {
            return true;
        }

        return _source.Item.HasTexture(textureName);
    }
}
