using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Core.Isometric;
using Peltafen.Core.Processing;

namespace Peltafen.Project.RenderImageProvider;

/// <summary>Square isometric icons of block states, drawn from their block models.</summary>
public class BlockStateIconSource : IBlockStateIconSource
{
    private const double Pitch = Math.PI / 6;
    private const double Yaw = Math.PI / 4;
    private readonly IBlockStateModelProvider _blockStateModelProvider;
    private readonly BlockStateQuadsProvider _blockStateQuadsProvider;

    public BlockStateIconSource(IBlockStateModelProvider blockStateModelProvider, BlockStateQuadsProvider blockStateQuadsProvider)
    {
        _blockStateModelProvider = blockStateModelProvider;
        _blockStateQuadsProvider = blockStateQuadsProvider;
    }

    public async Task<Image<Rgba32>> GenerateAsync(int blockStateId, int pixelSize)
    {
        await _blockStateModelProvider.EnsureGeneratedAsync(new[] { blockStateId }).ConfigureAwait(false);
        await _blockStateQuadsProvider.EnsureGeneratedAsync(new[] { blockStateId }).ConfigureAwait(false);

        var icon = new Image<Rgba32>(pixelSize, pixelSize);
        if (_blockStateQuadsProvider.GetItem(blockStateId) is not { Length: > 0 } quads)
            return icon;

        // scale the block so that its sprite fills the icon
        var unitSize = new IsometricRenderParams(1, Pitch, Yaw, 0).SpriteSize;
        var renderParams = new IsometricRenderParams(pixelSize / (double)Math.Max(unitSize.Width, unitSize.Height), Pitch, Yaw, 0);
        var size = renderParams.SpriteSize;
        var pixels = new Rgba32[size.Width * size.Height];
        IsometricBlockModelRenderer.RenderImage(quads[0], renderParams, size.Width, size.Height, pixels, ShadowCasterPool.GetSunAngle(60, 150));

        using var sprite = Image.LoadPixelData<Rgba32>(pixels, size.Width, size.Height);
        icon.Mutate(c => c.DrawImage(sprite, new Point((pixelSize - size.Width) / 2, (pixelSize - size.Height) / 2), 1f));
        return icon;
    }
}
