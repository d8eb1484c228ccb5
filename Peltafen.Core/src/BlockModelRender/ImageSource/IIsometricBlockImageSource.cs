/*
 * Produces ref-counted isometric images per block state, with a hit test buffer, a tint index
 * buffer and a shadow map each included only on request, once sources are ensured.
 */
using Peltafen.Common;
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public interface IIsometricBlockImageSource : IDisposable
{
    Task EnsureSourcesGenerated(int blockStateIndex);
    IRef<BlockImagesWithHitTest>? GetImageAndHitTest(
        int blockStateIndex,
        bool provideHitTest,
        bool provideTintIndexBuffer,
        bool provideShadowMap,
        UnitVector3D? sunVector = default);
}
