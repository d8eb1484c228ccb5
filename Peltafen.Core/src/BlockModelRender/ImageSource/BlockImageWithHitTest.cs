/*
 * Bundles a rendered block image with optional side buffers and a shadow map. Dispose releases the
 * image, any hit-test or tint-index buffer that is present, and the shadow map, so the holder owns
 * those references once they are assigned.
 */
using System.Buffers;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public class BlockImageWithHitTest : IDisposable
{
    public required IRef<Image<Rgba32>> Image { get; init; }
    public IRef<IMemoryOwner<float>>? HitTestBuffer { get; init; }
    public AmbientOcclusionMap? AmbientOcclusionMap { get; init; }
    public IRef<IMemoryOwner<byte>>? TintIndexBuffer { get; init; }
    public IsometricShadowMap? ShadowMap { get; set; }

    public void Dispose()
    {
        Image.Dispose();
        if (HitTestBuffer.HasValue)
            HitTestBuffer.Value.Dispose();
        if (TintIndexBuffer.HasValue)
            TintIndexBuffer.Value.Dispose();
        ShadowMap?.Dispose();
    }
}
