/*
 * Renders one RGBA pixel buffer per quads variant of a block state, using the quads provider for
 * geometry and the model provider only to check that the block state exists. All work runs
 * synchronously inside GenerateEntry, and the result is wrapped in a completed task. The
 * FlatShadingStyle chosen at construction selects the lighting arguments passed to the renderer.
 */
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

    protected override Task<Rgba32[][]> GenerateEntry(int key)
    {
        using var resource = _blockStateModelProvider.GetItem(key);
        // Quads are fetched only when the model exists; if either is missing, the result is null.
        var quadsVariants = resource is null ? null : _blockStateQuadsProvider.GetItem(key);
        if (quadsVariants is null)
            return Task.FromResult<Rgba32[][]>(null);

        var flat = _flatShadingStyle == FlatShadingStyle.None;
        // The image count follows the quads array, not the model's variant list.
        var images = new Rgba32[quadsVariants.Length][];
        for (var i = 0; i < quadsVariants.Length; i++)
        {
            // One Rgba32 per pixel, Width times Height entries (32 by 32 gives 1024); the renderer
            // fills this buffer.
            images[i] = new Rgba32[_size.Width * _size.Height];
            // None passes 1 for both directionalLight and shadingIntensity, and any other style
            // passes 0.8 and 0.6. World shading is on only for SunAligned and Realistic, so
            // another non-None style gets 0.8 and 0.6 without it.
            IsometricBlockModelRenderer.RenderImage(quadsVariants[i], _renderParams, _size.Width, _size.Height, images[i], _sunVector,
                directionalLight: flat ? 1 : 0.8, shadingIntensity: flat ? 1 : 0.6, useWorldShading: _flatShadingStyle is FlatShadingStyle.SunAligned or FlatShadingStyle.Realistic);
        }
        return Task.FromResult(images);
    }

    Task IBlockStateImageProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys)
    {
        return EnsureGeneratedAsync(keys);
    }
}
