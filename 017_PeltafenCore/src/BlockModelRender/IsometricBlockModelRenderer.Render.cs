using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public static partial class IsometricBlockModelRenderer
{
    /// <summary>
    /// Projects a block's quads around the block centre (drawn at <paramref name="centerX"/>, <paramref name="centerY"/>)
    /// into <paramref name="image"/>, with the hit map (3 floats a pixel, block units), tint index map (255: no tint),
    /// AO map and shadow map (pixels the sun reaches) when asked. <paramref name="reserved"/> is passed 0 by the caller
    /// and has no use here.
    /// </summary>
    public static void Render(
        BlockModelQuad[] quads,
        Image<Rgba32> image,
        Memory<float>? hitTestBuffer,
        Memory<byte>? tintIndexBuffer,
        int centerX,
        int centerY,
        IsometricRenderParams renderParams,
        bool provideAmbientOcclusionMap,
        out AmbientOcclusionMap? ambientOcclusionMap,
        bool provideShadowMap,
        UnitVector3D sunVector,
        out IsometricShadowMap? shadowMap,
        Rgba32 defaultColor,
        bool selfShadowing,
        double ambientLight,
        double directionalLight,
        double shadingIntensity,
        bool forceDefaultColor,
        bool forceMonochrome,
        int reserved,
        bool clearImage,
        bool useWorldShading)
    {
        if (!image.DangerousTryGetSinglePixelMemory(out var imageMemory))
            throw new InvalidOperationException("image.SinglePixelMemory failed");

        var (width, height) = (image.Width, image.Height);
        var pixels = imageMemory.Span;
        if (clearImage)
            pixels.Clear();

        var projection = renderParams.Projection;
        var center = new Point3D(8, 8, 8);
        var depthBuffer = new float[width * height];
        Array.Fill(depthBuffer, float.MinValue);
        var hits = hitTestBuffer is { } h ? h.Span : default;
        var tints = tintIndexBuffer is { } t ? t.Span : default;
        tints.Fill(byte.MaxValue);
        var aoPixels = provideAmbientOcclusionMap ? new AoPixel[width * height] : null;
        aoPixels?.AsSpan().Fill(AoPixel.Empty);
        var shadowPixels = provideShadowMap || selfShadowing ? new ShadowPixel[width * height] : null;
        List<AoVertexRule> aoRules = [];
        List<ShadowTriangle> casters = [];
        var normalization = GetSunVectorShadingNormalizationFactor(projection.W, sunVector);
        Span<ProjectedVertex> projected = stackalloc ProjectedVertex[4];

        foreach (var quad in quads)
        {
            var texture = forceDefaultColor ? null : quad.Texture?.Item;
            Rgba32? color = texture is not null ? quad.Color : forceDefaultColor ? defaultColor : quad.Color ?? defaultColor;
            var verts = quad.Verts;
            if (verts.Length < 4)
                continue;

            var rawNormal = (verts[1].WorldPos - verts[0].WorldPos).CrossProduct(verts[2].WorldPos - verts[1].WorldPos);
            if (rawNormal.Length < 1e-9)
                continue;

            var normal = rawNormal.Normalize();
            var direction = BlockModelRenderer.GetDirectionFromNormal(rawNormal);
            var shade = useWorldShading
                ? ambientLight * (shadingIntensity + (1 - shadingIntensity) *
                    Math.Clamp((normal.DotProduct(sunVector) + 1) * 0.5 / normalization, 0, 1))
                : ambientLight * direction switch
                {
                    Direction.Up => 1,
                    Direction.North or Direction.South => directionalLight,
                    _ => shadingIntensity,
                };

            ReadOnlySpan<Rgba32> texturePixels = default;
            var contiguous = false;
            if (texture is not null && forceMonochrome)
            {
                var gray = new Rgba32[texture.Width * texture.Height];
                texture.CopyPixelDataTo(gray);
                for (var i = 0; i < gray.Length; i++)
                    gray[i].R = gray[i].G = gray[i].B = (byte)(0.299 * gray[i].R + 0.587 * gray[i].G + 0.114 * gray[i].B);
                texturePixels = gray;
                contiguous = true;
            }
            else if (texture is not null && texture.DangerousTryGetSinglePixelMemory(out var textureMemory))
            {
                texturePixels = textureMemory.Span;
                contiguous = true;
            }

            for (var i = 0; i < 4; i++)
            {
                var offset = verts[i].WorldPos - center;
                projected[i] = new ProjectedVertex
                {
                    X = (float)(centerX + offset.DotProduct(projection.U) * renderParams.Scale),
                    Y = (float)(centerY - offset.DotProduct(projection.V) * renderParams.Scale),
                    Depth = (float)-offset.DotProduct(projection.W),
                    U = (float)verts[i].UV.X,
                    V = (float)verts[i].UV.Y,
                    AmbientOcclusion = 1,
                    WorldX = (float)verts[i].WorldPos.X,
                    WorldY = (float)verts[i].WorldPos.Y,
                    WorldZ = (float)verts[i].WorldPos.Z,
                };
            }

            var tintIndex = quad.TintIndex is >= 0 and < byte.MaxValue ? quad.TintIndex : byte.MaxValue;
            foreach (var (a, b) in (ReadOnlySpan<(int, int)>)[(1, 2), (2, 3)])
            {
                var ruleIndex = aoRules.Count;
                if (aoPixels is not null)
                    foreach (var k in (ReadOnlySpan<int>)[0, a, b])
                        aoRules.Add(CreateAoVertexRule(direction, verts[k].WorldPos));

                if (shadowPixels is not null)
                    casters.Add(new ShadowTriangle(verts[0], verts[a], verts[b], texture, color));

                RasterizeTriangle(projected[0], projected[a], projected[b], texture, texturePixels, contiguous, color,
                    tintIndex, pixels, width, height, depthBuffer, hits, aoPixels, tints, shadowPixels, normal, ruleIndex,
                    (float)shade);
            }
        }

        ambientOcclusionMap = aoPixels is null ? null : new AmbientOcclusionMap(width, height, aoPixels, aoRules.ToArray());
        shadowMap = null;
        if (shadowPixels is null)
            return;

        var illuminated = new IsometricShadowMap(width, height);
        var triangles = casters.ToArray();
        for (var i = 0; i < shadowPixels.Length; i++)
        {
            ref var pixel = ref shadowPixels[i];
            if (!pixel.HasSurface)
                continue;

            if (pixel.NormalX * sunVector.X + pixel.NormalY * sunVector.Y + pixel.NormalZ * sunVector.Z > 0 &&
                !IsOccluded(pixel, triangles, sunVector))
                illuminated.SetIlluminated(i % width, i / width);
            else if (selfShadowing)
                pixels[i] = new Rgba32((byte)(pixels[i].R * shadingIntensity), (byte)(pixels[i].G * shadingIntensity),
                    (byte)(pixels[i].B * shadingIntensity), pixels[i].A);
        }

        if (provideShadowMap)
            shadowMap = illuminated;
        else
            illuminated.Dispose();
    }
}
