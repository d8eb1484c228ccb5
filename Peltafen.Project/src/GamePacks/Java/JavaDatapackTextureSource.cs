/*
 * Supplies texture images from a list of data packs. GetTextureImage searches from the last pack
 * to the first, so later packs override earlier ones. It crops a non-square image to a square and
 * wraps the result in a new ref-counted handle. HasTexture only reports whether any pack has the
 * texture.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Textures;
using Peltafen.Project.GamePacks.Java.Model;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Peltafen.Project.GamePacks.Java;

public class JavaDatapackTextureSource: ITextureSource
{
    private readonly IReadOnlyList<IRef<JavaDataPack>> _dataPacks;

    public JavaDatapackTextureSource(IEnumerable<IRef<JavaDataPack>> dataPacks)
    {
        // Each ref is cloned here, and Dispose releases these clones, not the refs the caller
        // passed in.
        _dataPacks = dataPacks.Select(e => e.Clone()).ToList();
    }

    public void Dispose()
    {
        foreach(var dataPack in _dataPacks)
        {
            dataPack.Dispose();
        }
    }

    public async Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName)
    {
        foreach (var dataPack in _dataPacks.Reverse())
        {
            var texture = await dataPack.Item.GetTextureAsync(textureName).ConfigureAwait(false);

            if (texture != null)
            {
                if(texture.Height != texture.Width)
                {
                    var size = Math.Min(texture.Height, texture.Width);
                    // Crop keeps the top-left square, so a 16x64 image becomes its top 16x16
                    // region.
                    texture.Mutate(i => i.Crop(size, size));
                }

                return RefCountable.Create(texture);
            }
        }

        return null;
    }

    public bool HasTexture(string textureName)
    {
        // This checks the packs in forward order, but the order does not change the yes-or-no
        // answer.
        foreach (var dataPack in _dataPacks)
        {
            if(dataPack.Item.HasTexture(textureName))
            {
                return true;
            }
        }

        return false;
    }
}
