/*
 * Adds each image to four sprite sets scaled to 2, 4, 8 and 16 pixels, in the order
 * MultiTexture.GetTexture indexes them.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Peltafen.Core.Textures;

public class TextureSprites
{
    private readonly TextureSprite[] _sprites =
        Enumerable.Range(1, 4).Select(i => new TextureSprite(1 << i)).ToArray();
    
    public async Task<IMultiTexture?> AddAsync(Image<Rgba32> img)
    {
        return new MultiTexture(_sprites.Select(s => s.Add(img)));
    }
}
