using MathNet.Spatial.Euclidean;
using Peltafen.Common;
using Peltafen.Core.Isometric;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Tests.Core;

public class IsometricTests
{
    private sealed class FullCubeModels : IBlockStateModelProvider
    {
        public Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds) => Task.CompletedTask;

        public IRefC<RandomVariants<BlockStateModel>> GetItem(int blockStateId) =>
            RefCountable.CreateC(new RandomVariants<BlockStateModel>(new BlockStateModel
            {
                Parts = BlockStateModels.OpaqueFullCube.Parts,
                Textures = new() { ["all"] = RefCountable.Create<ITextureWithMetadata>(new TextureWithMetadata(new Rgb24(255, 255, 255))) },
            }));

        public void Dispose() { }
    }

    [Fact]
    public async Task FullCubeImageShowsTopAndTwoShadedSides()
    {
        var models = new FullCubeModels();
        var renderParams = new IsometricRenderParams(Math.Sqrt(2) * 2, Math.Asin(0.5), Math.PI / 4, 0);
        using var context = new IsometricContext(renderParams.SpriteSize, models, new BlockStateParamsProvider(models),
            new BlockStateQuadsProvider(models), renderParams, UnitVector3D.Create(0.3, 0.8, 0.5), FlatShadingStyle.Static, null);
        await context.EnsureGeneratedAsync(new[] { 1 });

        var sprite = context.CombinedProvider.GetItem(1)[0];
        Rgba32 At(double x, double y) => sprite.Image[(int)(y * sprite.Height) * sprite.Width + (int)(x * sprite.Width)];
        var (top, left, right) = (At(0.5, 0.25), At(0.25, 0.65), At(0.75, 0.65));

        Assert.Equal(new Rgba32(255, 255, 255), top);
        Assert.True(left.A == 255 && right.A == 255 && left.R < top.R && right.R < top.R && left.R != right.R);
        Assert.Equal(0, At(0, 0).A + At(0.98, 0).A + At(0, 0.98).A + At(0.98, 0.98).A);
        var topIndex = (int)(0.25 * sprite.Height) * sprite.Width + sprite.Width / 2;
        Assert.Equal(1f, sprite.HitTestBuffer[topIndex * 3 + 1], 3);
    }
}
