using Peltafen.Common;
using Peltafen.Common.AsyncProviders;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public class BlockStateImageProvider :
    AsyncFallbackProviderBase<Rgba32[][]>,
    IBlockStateImageProvider
{
    private readonly IsometricRenderParams _renderParams;
    private readonly IBlockStateModelProvider _blockStateModelProvider;
    private readonly IBlockStateQuadsProvider _blockStateQuadsProvider;
    private readonly FlatShadingStyle _flatShadingStyle;
    private readonly Size _size;
    private readonly UnitVector3D _sunVector;

    public BlockStateImageProvider(
        IsometricRenderParams renderParams,
        Size size,
        IBlockStateModelProvider blockStateModelProvider,
        FlatShadingStyle flatShadingStyle,
        UnitVector3D sunVector,
        IBlockStateQuadsProvider blockStateQuadsProvider)
    {
        _renderParams = renderParams;
        _blockStateModelProvider = blockStateModelProvider;
        _flatShadingStyle = flatShadingStyle;
        _sunVector = sunVector;
        _blockStateQuadsProvider = blockStateQuadsProvider;
        _size = size;
    }

    Task IBlockStateImageProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys)
    {
        return EnsureGeneratedAsync(keys);
    }
}
