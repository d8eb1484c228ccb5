using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public static partial class IsometricBlockModelRenderer
{
    /// <summary>
    /// Projects the textured quads of a model around the block centre and rasterises them into the
    /// outputs asked for: image, hit map (3 floats a pixel, block units), tint index map (255: no tint),
    /// ambient occlusion map and illumination map (pixels the sun reaches).
    /// </summary>
    private static void Render(
        MultipartRenderQuadsWithTextures renderQuads,
        IsometricRenderParams renderParams,
        int width,
        int height,
        RenderOutput output,
        Memory<Rgba32> pixels,
        Memory<float>? hitMap,
        Memory<byte>? tintMap,
        UnitVector3D sunVector,
        out AmbientOcclusionMap? aoMap,
        out IsometricIlluminationMap? illuminationMap,
        Rgb24? tintColor = null,
        bool forceTintColor = false,
        double ambientLight = 1.0,
        double directionalLight = 0.8,
        double shadingIntensity = 0.6,
        bool forceMonochrome = false,
        bool forceNoAo = false,
        bool useWorldShading = true)
    {
        IsometricProjection projection = renderParams.Projection;
        // Model coordinates run from 0 to 16, so offsets are taken from the block centre. The
        // block then lands at width / 2, height / 2.
        var center = new Point3D(8, 8, 8);
        var depthBuffer = new float[width * height];
        // Depth is -offset·W, so larger means nearer. MinValue lets the first fragment always pass
        // the z >= depth test.
        Array.Fill(depthBuffer, float.MinValue);

        Span<Rgba32> image = output.HasFlag(RenderOutput.Image) ? pixels.Span : default;
        Span<float> hits = output.HasFlag(RenderOutput.HitMap) && hitMap is { } h ? h.Span : default;
        Span<byte> tints = output.HasFlag(RenderOutput.TintIndexMap) && tintMap is { } t ? t.Span : default;
        // 255 marks untinted pixels. When no tint map was asked for, the span is empty and Fill
        // does nothing.
        tints.Fill(byte.MaxValue);
        AoPixel[]? aoPixels = output.HasFlag(RenderOutput.AmbientOcclusionMap) ? new AoPixel[width * height] : null;
        aoPixels?.AsSpan().Fill(AoPixel.Empty);
        ShadowPixel[]? shadowPixels = output.HasFlag(RenderOutput.IlluminationMap) ? new ShadowPixel[width * height] : null;
        List<AoVertexRule> aoRules = [];
        List<ShadowTriangle> casters = [];
        double normalization = GetSunVectorShadingNormalizationFactor(projection.W, sunVector);
        Span<ProjectedVertex> projected = stackalloc ProjectedVertex[4];

        foreach (RenderQuadsWithTextures part in renderQuads.Parts)
        foreach (RenderQuad quad in part.Quads)
        {
            ITextureWithMetadata? texture = quad.TextureIndex is { } index && part.Textures?[index] is { } textureRef
                ? textureRef.Item
                : null;
            Image<Rgba32>? textureImage = texture?.TextureImage?.Item;
            // Quads with no texture, with neither an image nor a colour, or with fewer than 4
            // vertices are skipped.
            if (texture is null || (textureImage is null && texture.Color is null) || quad.Verts.Length < 4)
                continue;

            Vertex[] verts = quad.Verts;
            // The normal follows the winding of the first three vertices. Zero-area quads are
            // dropped next.
            Vector3D rawNormal = (verts[1].WorldPos - verts[0].WorldPos).CrossProduct(verts[2].WorldPos - verts[1].WorldPos);
            if (rawNormal.Length < 1e-9)
                continue;

            UnitVector3D normal = rawNormal.Normalize();
            Direction faceDirection = DirectionTools.GetDirectionFromNormal(rawNormal);
            Direction shadeDirection = quad.ShadeDirectionOverride ?? faceDirection;
            // World shading maps the normal·sun dot from -1..1 to 0..1, divides by the brightest
            // visible face, and blends from shadingIntensity up to 1. Example: intensity 0.6, dot
            // 0, factor 1 gives 0.6 + 0.4 * 0.5 = 0.8. Fixed shading gives Up 1, North and South
            // directionalLight, and all other faces shadingIntensity.
            double shade = useWorldShading
                ? ambientLight * (shadingIntensity + (1 - shadingIntensity) * Math.Clamp(
                    ((quad.ShadeDirectionOverride is { } d ? GetNormal(d) : normal).DotProduct(sunVector) + 1) * 0.5 / normalization, 0, 1))
                : ambientLight * shadeDirection switch
                {
                    Direction.Up => 1,
                    Direction.North or Direction.South => directionalLight,
                    _ => shadingIntensity,
                };

            Rgb24? tint = tintColor is not null && (forceTintColor || quad.TintIndex >= 0) ? tintColor : null;
            Rgb24? color = texture.Color is { } c ? AdjustColor(new Rgba32(c.R, c.G, c.B), tint, forceMonochrome).Rgb : null;
            ReadOnlySpan<Rgba32> sourcePixels = default;
            bool contiguous = false;
            // Tint and monochrome are applied to a copy, so the texture image itself is not
            // changed.
            if (textureImage is not null && (tint is not null || forceMonochrome))
            {
                var adjusted = new Rgba32[textureImage.Width * textureImage.Height];
                textureImage.CopyPixelDataTo(adjusted);
                for (int i = 0; i < adjusted.Length; i++)
                    adjusted[i] = AdjustColor(adjusted[i], tint, forceMonochrome);
                sourcePixels = adjusted;
                contiguous = true;
            }
            else if (textureImage is not null && textureImage.DangerousTryGetSinglePixelMemory(out Memory<Rgba32> memory))
            {
                sourcePixels = memory.Span;
                contiguous = true;
            }

            for (int i = 0; i < 4; i++)
            {
                Vector3D offset = verts[i].WorldPos - center;
                projected[i] = new ProjectedVertex
                {
                    X = (float)(width / 2.0 + offset.DotProduct(projection.U) * renderParams.Scale),
                    Y = (float)(height / 2.0 - offset.DotProduct(projection.V) * renderParams.Scale),
                    Depth = (float)-offset.DotProduct(projection.W),
                    U = (float)verts[i].UV.X,
                    V = (float)verts[i].UV.Y,
                    AmbientOcclusion = 1,
                    WorldX = (float)verts[i].WorldPos.X,
                    WorldY = (float)verts[i].WorldPos.Y,
                    WorldZ = (float)verts[i].WorldPos.Z,
                };
            }

            // Indexes outside 0..254 become 255, so they fit in a byte and 255 stays the no-tint
            // marker.
            int tintIndex = quad.TintIndex is >= 0 and < byte.MaxValue ? quad.TintIndex.Value : byte.MaxValue;
            // The quad is split into the fan triangles (0,1,2) and (0,2,3).
            foreach ((int a, int b) in (ReadOnlySpan<(int, int)>)[(1, 2), (2, 3)])
            {
                // An AoPixel stores this index of the triangle's first of three rules, together
                // with its barycentrics.
                int ruleIndex = aoRules.Count;
                if (aoPixels is not null)
                    foreach (int k in (ReadOnlySpan<int>)[0, a, b])
                        aoRules.Add(CreateAoVertexRule(faceDirection, verts[k].WorldPos));

                // Every drawn triangle is a potential caster, including ones hidden from the
                // camera.
                if (shadowPixels is not null)
                    casters.Add(new ShadowTriangle(verts[0], verts[a], verts[b], textureImage, texture.Color));

                RasterizeTriangle(projected[0], projected[a], projected[b], textureImage, sourcePixels, contiguous, color,
                    tintIndex, image, width, height, depthBuffer, hits, aoPixels, tints, shadowPixels, normal, ruleIndex,
                    (float)shade);
            }
        }

        aoMap = aoPixels is null ? null : new AmbientOcclusionMap(width, height, aoPixels, aoRules.ToArray());
        illuminationMap = null;
        if (shadowPixels is null)
            return;

        // One bit per pixel, rounded up to whole bytes. Example: 10 × 10 pixels = 100 bits = 13
        // bytes.
        illuminationMap = new IsometricIlluminationMap(new byte[(width * height + 7) / 8], width, height);
        ShadowTriangle[] triangles = casters.ToArray();
        for (int i = 0; i < shadowPixels.Length; i++)
        {
            ref ShadowPixel pixel = ref shadowPixels[i];
            // A pixel is lit only if its surface faces the sun and no caster triangle blocks the
            // ray towards it.
            if (pixel.HasSurface &&
                pixel.NormalX * sunVector.X + pixel.NormalY * sunVector.Y + pixel.NormalZ * sunVector.Z > 0 &&
                !IsOccluded(pixel, triangles, sunVector))
                illuminationMap.SetIlluminated(i % width, i / width);
        }
    }

    private static Rgba32 AdjustColor(Rgba32 color, Rgb24? tint, bool monochrome)
    {
        if (monochrome)
            color.R = color.G = color.B = (byte)(0.299 * color.R + 0.587 * color.G + 0.114 * color.B);

        if (tint is { } t)
        {
            // Integer multiply, then divide by 255. Example: 200 with tint 128 gives 25600 / 255 =
            // 100. Alpha is untouched.
            color.R = (byte)(color.R * t.R / 255);
            color.G = (byte)(color.G * t.G / 255);
            color.B = (byte)(color.B * t.B / 255);
        }

        return color;
    }
}
