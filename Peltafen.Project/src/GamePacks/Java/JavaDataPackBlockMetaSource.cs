/*
 * Builds block metadata by fetching the model for a block state index, rendering its parts into a
 * 16×16 image, and averaging the pixels into a color. When no model exists, a default-constructed
 * result with no color is returned.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.BlockModelRender;
using Peltafen.Core.Textures;

namespace Peltafen.Project.GamePacks.Java;

public class JavaDatapackBlockMetaSource(IBlockModelSource blockModelSource, ITextureWithMetadataSource textureSource) : IBlockMetaSource
{
    private readonly IBlockModelSource _blockModelSource = blockModelSource;
    private readonly ITextureWithMetadataSource _textureSource = textureSource;

    public async Task<DatapackBlockMeta> GetBlockMetaAsync(int blockStateIndex)
    {
        var model = _blockModelSource.GetItem(blockStateIndex);
        var result = new DatapackBlockMeta();

        // An unknown index returns the empty metadata instead of failing.
        if (model == null)
            return result;
        
        // Only the parts of the first model entry are rendered.
        result.AverageColor = await GetAverageColorAsync(model[0].Parts).ConfigureAwait(false);
        return result;
    }

    private async Task<Rgb24?> GetAverageColorAsync(IReadOnlyList<IBlockModelPart> model)
    {
        if (_textureSource == null)
            return null;

        using var img = new SixLabors.ImageSharp.Image<Rgba32>(16, 16);

        await BlockModelRenderer.Render(model, img, 0, 0, 16, [], null, _textureSource, Viewpoint.Top).ConfigureAwait(false);
        var result = ImageUtils.GetAverageColor(img);
        // If the top view produces no average color, the east side is rendered into the same image
        // and averaged again.
        if (result == null)
        {
            await BlockModelRenderer.Render(model, img, 0, 0, 16, [], null, _textureSource, Viewpoint.East).ConfigureAwait(false);
            result = ImageUtils.GetAverageColor(img);
        }

        return result;
    }
}
