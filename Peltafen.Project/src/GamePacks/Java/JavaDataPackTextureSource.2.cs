/*
 * Serves textures by name from an ordered list of Java data packs, holding its own cloned
 * reference to each pack and releasing them all on Dispose.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Textures;
using Peltafen.Common;
using Peltafen.Project.GamePacks.Java.Model;

namespace Peltafen.Project.GamePacks.Java;

public class JavaDataPackTextureSource(
    IEnumerable<IRef<JavaDataPack>> dataPacks
) : ITextureSource
{
    private readonly IReadOnlyList<IRef<JavaDataPack>> _dataPacks = dataPacks
        .Select(e => e.Clone())
        .ToList();

    public void Dispose()
    {
        foreach (var dataPack in _dataPacks)
            dataPack.Dispose();
    }

    public async Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName)
    {
        // Searching from the last pack backward makes later packs win: if packs A and B both hold
        // a texture, B's image is returned.
        foreach (var dataPack in _dataPacks.Reverse())
        {
            var result = await dataPack.Item.GetTextureAsync(textureName).ConfigureAwait(false);
            if (result is not null)
                return RefCountable.Create(result);
        }
        return null;
    }

    public bool HasTexture(string textureName)
    {
        // Existence ignores precedence, so forward order is enough.
        foreach (var dataPack in _dataPacks)
        {
            if (dataPack.Item.HasTexture(textureName))
                return true;
        }

        return false;
    }
}
