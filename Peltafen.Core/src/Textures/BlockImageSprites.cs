/*
 * Keeps four sprite sheets with slot sizes 2, 4, 8 and 16 pixels. Each image is added to all four,
 * and the four results are bundled together.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Textures;

public class BlockImageSprites
{
    private readonly BlockImageSprite[] _sprites = [.. Enumerable.Range(1, 4).Select(i => new BlockImageSprite(1 << i))];

    public async Task<IMultiBlockImage> AddAsync(Image<Rgba32> img)
    {
        return new MultiBlockImage(_sprites.Select(s => s.Add(img)));
    }
}
