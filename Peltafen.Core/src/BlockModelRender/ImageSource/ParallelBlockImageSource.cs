/*
 * Renders isometric images for a block state, one image per quad set that the quad source holds
 * for it, optionally with hit test and tint index buffers and a shadow map. EnsureSourcesGenerated
 * prepares an index in the quad source, first its sources and then its quads. GetImageAndHitTest
 * then reads those quads, takes per-variant parameters from the params provider, and takes a
 * fallback color from the style provider.
 */
using System.Buffers;
using Peltafen.Common;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Render.Terrain;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Allocation;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public class ParallelBlockImageSource(
    IsometricRenderParams renderParams,
    IRef<IBlockModelQuadSource> quadSource,
    ITerrainRendererBlockStyleProvider styleProvider,
    IRef<IIsometricBlockStateParamsProvider> paramsProvider,
    FlatShadingStyle flatShadingStyle)
    : IIsometricBlockImageSource, IDisposable
{
    public async Task EnsureSourcesGenerated(int blockStateIndex)
    {
        await quadSource.Item.EnsureSourcesGenerated([blockStateIndex]).ConfigureAwait(false);

        await quadSource.Item.EnsureGenerated([blockStateIndex]).ConfigureAwait(false);
    }

    public IRef<BlockImagesWithHitTest>? GetImageAndHitTest(int blockStateIndex, bool provideHitTest,
        bool provideTintIndexBuffer,
        bool provideShadowMap,
        UnitVector3D? sunVector = default)
    {
        // A shadow map needs a sun direction, so the call fails here, before anything is
        // allocated.
        if (provideShadowMap && sunVector is null)
        {
            throw new ArgumentException(
                $"{nameof(sunVector)} cannot be null when {nameof(provideShadowMap)} is true");
        }

        var imageSize = IsometricBlockModelRenderer.CalculateImageSize(renderParams);
        var allParams = paramsProvider.Item.Get(blockStateIndex);
        // allParams[i] is read for each quad set, so the params array is indexed in step with
        // quads. An empty quad array gives a null result.
        var quads = quadSource.Item.GetItem(blockStateIndex);
        if (quads.Length == 0)
        {
            return default;
        }

        var images = new BlockImageWithHitTest[quads.Length];
        for (var i = 0; i < quads.Length; i++)
        {
            var image = new Image<Rgba32>(imageSize.Width, imageSize.Height);
            // The hit test buffer takes three floats per pixel and the tint index buffer one byte
            // per pixel, so a 32×32 image needs 3,072 floats and 1,024 bytes.
            var hitTest =
                provideHitTest
                    ? Allocator<float>.Shared.Allocate(imageSize.Width * imageSize.Height * 3)
                    : null;
            var tintIndexBuffer =
                provideTintIndexBuffer
                    ? Allocator<byte>.Shared.Allocate(imageSize.Width * imageSize.Height)
                    : null;
            // With no style provider or no base color, mid gray (128, 128, 128) is used.
            var defaultStyleColor = styleProvider?.GetOvergroundStyle(blockStateIndex)?.BaseColor ??
                                    new Rgba32(128, 128, 128);

            // The model is drawn around the image center. The two factor arguments are both 1 when
            // the variant has no ambient occlusion or the shading style is None, and otherwise 0.8
            // and 0.6. A null sunVector is passed as its default value, which only happens when no
            // shadow map was requested.
            IsometricBlockModelRenderer.Render(
                quads[i],
                image,
                hitTest?.Memory,
                tintIndexBuffer?.Memory,
                image.Width / 2,
                image.Height / 2,
                renderParams,
                allParams[i].AmbientOcclusion,
                out var ambientOcclusionMap,
                provideShadowMap,
                sunVector.GetValueOrDefault(),
                out var shadowMap,
                defaultStyleColor,
                flatShadingStyle == FlatShadingStyle.Realistic,
                1,
                !allParams[i].AmbientOcclusion || flatShadingStyle == FlatShadingStyle.None ? 1 : 0.8,
                !allParams[i].AmbientOcclusion || flatShadingStyle == FlatShadingStyle.None ? 1 : 0.6,
                false,
                false,
                0,
                true,
                flatShadingStyle == FlatShadingStyle.SunAligned);
            // Each image and each buffer gets its own ref-counted holder; a buffer that wasn't
            // requested is passed to RefCountable.Create as null.
            images[i] = new BlockImageWithHitTest
            {
                Image = RefCountable.Create(image).Value,
                HitTestBuffer = RefCountable.Create<IMemoryOwner<float>>(hitTest),
                TintIndexBuffer = RefCountable.Create<IMemoryOwner<byte>>(tintIndexBuffer),
                AmbientOcclusionMap = ambientOcclusionMap,
                ShadowMap = shadowMap
            };
        }

        return RefCountable.Create(new BlockImagesWithHitTest
        {
            BlockImages = images
        });
    }

    /// <summary>
    /// Releases the two refs given to the constructor; the style provider is not disposed here.
    /// </summary>
    public void Dispose()
    {
        quadSource.Dispose();
        paramsProvider.Dispose();
    }
}
