/*
 * Base for texture sources that load only names present in TextureNames, after mapping each name
 * through the overridable GetTextureId. An unknown name yields null without loading anything, and
 * a loaded image is wrapped in a new reference-counted holder.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.Textures;

public abstract class TextureSourceBase : ITextureSource
{
    /// <summary>
    /// The invariant-culture comparer is case sensitive, so 'Stone' and 'stone' are separate
    /// entries.
    /// </summary>
    protected HashSet<string> TextureNames = new HashSet<string>(StringComparer.InvariantCulture);

    protected abstract Task<Image<Rgba32>> LoadTexture(string textureName);

    public async Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName)
    {
        textureName = GetTextureId(textureName);

        if (TextureNames.Contains(textureName))
        {
            return RefCountable.Create(await LoadTexture(textureName).ConfigureAwait(false));
        }

        return null;
    }

    public bool HasTexture(string textureName)
    {
        textureName = GetTextureId(textureName);
        return TextureNames.Contains(textureName);
    }

    protected virtual string GetTextureId(string textureName)
    {
        return textureName;
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
