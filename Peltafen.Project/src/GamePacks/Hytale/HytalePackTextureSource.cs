/*
 * Serves texture images from an ordered set of asset packs, keeping a cloned reference to each and
 * disposing those clones in Dispose. Image lookups walk the packs from last to first so later
 * packs override earlier ones, while HasTexture succeeds if any pack has the name.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Textures;
using Peltafen.Project.GamePacks.Hytale.Model;

namespace Peltafen.Project.GamePacks.Hytale;

public class HytalePackTextureSource(IEnumerable<IRef<HytaleAssetPack>> packs) : ITextureSource
{
    private readonly IReadOnlyList<IRef<HytaleAssetPack>> _packs = packs
        .Select(e =>
        {
            return e.Clone();
        })
        .ToList();

    public void Dispose()
    {
        foreach (var p in _packs)
        {
            p.Dispose();
        }
    }

    public async Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName)
    {
        foreach (var p in _packs.Reverse())
        {
            var img = await p.Item.GetTextureAsync(textureName).ConfigureAwait(false);
            if(img != null)
                return RefCountable.Create<Image<Rgba32>>(img);
        }
        
        return null;
    }

    public bool HasTexture(string textureName)
    {
        foreach (var p in _packs)
        {
            if(p.Item.HasTexture(textureName))
                return true;
        }
        
        return false;
    }
}
