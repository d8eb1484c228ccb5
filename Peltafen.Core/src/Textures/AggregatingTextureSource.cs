/*
 * Presents a list of texture sources as one source, searching them in list order so that an
 * earlier source's texture wins over a later one's. Lookups go to each inner source's HasTexture
 * and GetTextureImage, and Dispose passes on to the inner sources unless the constructor flag is
 * false.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Common;

namespace Peltafen.Core.Textures;

/// <summary>
/// Texture source comprising multiple texture sources, where earlier texture sources override texture data from later sources
/// </summary>
public class AggregatingTextureSource(IReadOnlyList<ITextureSource> sources, bool disposeSources = true) : ITextureSource, IDisposable
{
    private readonly bool _disposeSources = disposeSources;
    public IReadOnlyList<ITextureSource> Sources { get; } = sources;

    public async Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName)
    {
        IRef<Image<Rgba32>>? result = null;
        foreach (var source in Sources)
        {
            var has = source.HasTexture(textureName);
            if (has)
            {
                // A source that reports the texture but then yields null counts as not having it,
                // so the search moves on to the next source.
                var img = await source.GetTextureImage(textureName).ConfigureAwait(false);
                if (img is not null)
                    result = img.Value;
                else
                    has = false;
            }
            if (has)
            {
                return result;
            }
            result = null;
        }

        return null;
    }

    public bool HasTexture(string textureName)
    {
        // The order does not change the answer here: the result is true if any source has the
        // texture.
        foreach (var source in Sources.Reverse())
        {
            if (source.HasTexture(textureName))
                return true;
        }

        return false;
    }

    public void Dispose()
    {
        if (_disposeSources)
        {
            foreach (var src in Sources)
            {
                src.Dispose();
            }
        }
    }
}
