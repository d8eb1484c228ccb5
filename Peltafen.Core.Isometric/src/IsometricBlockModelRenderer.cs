/*
 * Rasterizes block models under a parallel projection into a color image or per-pixel data maps.
 * CalculateImageSize sizes the canvas to fit a 16-unit block centered on the origin. Each public
 * Generate or Render method forwards to Render with one RenderOutput flag. RasterizeTriangle fills
 * one screen triangle at a time, depth-tests it against a shared depth buffer, and writes to
 * whichever optional buffers are non-empty, including ShadowPixel records. IsOccluded tests a
 * surface point against ShadowTriangle casters along the sun vector. CreateAoVertexRule and
 * GetSunVectorShadingNormalizationFactor compute per-vertex occlusion neighbors and a shading
 * scale.
 */
using Peltafen.Geometry;
using Peltafen.Allocation;
using Peltafen.Core.Shadows;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CommunityToolkit.HighPerformance;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Common;
using System.Buffers;

namespace Peltafen.Core.Isometric;

/// <summary>
/// Rendu isométrique de blocs à partir de quads.
/// </summary>
public static partial class IsometricBlockModelRenderer
{
    /// <summary>
    /// Holds a triangle's world positions, its UVs and its texture or flat color, which IsOccluded
    /// needs to decide whether the triangle blocks light at the hit point.
    /// </summary>
    private readonly struct ShadowTriangle
    {
        public ShadowTriangle(Vertex v0, Vertex v1, Vertex v2, Image<Rgba32>? texture, Rgb24? color)
        {
            V0 = v0.WorldPos;
            V1 = v1.WorldPos;
            V2 = v2.WorldPos;
            Uv0 = v0.UV;
            Uv1 = v1.UV;
            Uv2 = v2.UV;
            Texture = texture;
            Color = color;
        }

        public Point3D V0 { get; }
        public Point3D V1 { get; }
        public Point3D V2 { get; }
        public Point2D Uv0 { get; }
        public Point2D Uv1 { get; }
        public Point2D Uv2 { get; }
        public Image<Rgba32>? Texture { get; }
        public Rgb24? Color { get; }
    }

    /// <summary>
    /// Calcule la taille d'une image isométrique.
    /// </summary>
    public static Size CalculateImageSize(IsometricRenderParams renderParams)
    {
        IsometricProjection projection = renderParams.Projection;
        Vector3D rightAxis = projection.U;
        Vector3D upAxis = projection.V;

        // The eight corners of a cube spanning -8 to 8 on each axis, which is the block space
        // centered on the origin.
        Point3D[] corners =
        [
            new Point3D(-8, -8, -8),
            new Point3D(8, -8, -8),
            new Point3D(8, 8, -8),
            new Point3D(-8, 8, -8),
            new Point3D(-8, -8, 8),
            new Point3D(8, -8, 8),
            new Point3D(8, 8, 8),
            new Point3D(-8, 8, 8),
        ];

        double minKx = double.MaxValue;
        double maxKx = double.MinValue;
        double minKz = double.MaxValue;
        double maxKz = double.MinValue;

        foreach (Point3D corner in corners)
        {
            // kx is the corner's dot product with the screen-right axis U, and kz its dot product
            // with the screen-up axis V; their ranges give the projected extent.
            double kx = corner.X * rightAxis.X + corner.Y * rightAxis.Y + corner.Z * rightAxis.Z;
            double kz = corner.X * upAxis.X + corner.Y * upAxis.Y + corner.Z * upAxis.Z;

            if (kx < minKx) minKx = kx;
            if (kx > maxKx) maxKx = kx;
            if (kz < minKz) minKz = kz;
            if (kz > maxKz) maxKz = kz;
        }

        // Two pixels of margin are added and odd results are bumped to even; for example, an
        // extent of 20.3 at scale 1 gives ceil(20.3)+2 = 23, which becomes 24.
        int widthInt = (int)Math.Ceiling((maxKx - minKx) * renderParams.Scale) + 2;
        int heightInt = (int)Math.Ceiling((maxKz - minKz) * renderParams.Scale) + 2;

        if (widthInt % 2 != 0)
            widthInt++;

        if (heightInt % 2 != 0)
            heightInt++;

        return new Size(widthInt, heightInt);
    }

    public static void GenerateAoMap(
        MultipartRenderQuadsWithTextures renderQuads,
        IsometricRenderParams renderParams,
        int width,
        int height,
        out AmbientOcclusionMap aoMap)
    {
        // Renders with only the ambient occlusion flag and leaves the pixel, hit, tint and sun
        // arguments at their defaults.
        Render(
            renderQuads,
            renderParams,
            width,
            height,
            RenderOutput.AmbientOcclusionMap,
            default,
            default,
            default,
            default,
            out aoMap!,
            out _);
    }

    public static void GenerateHitMap(
        MultipartRenderQuadsWithTextures renderQuads,
        IsometricRenderParams renderParams,
        int width,
        int height,
        Memory<float>? hitMap)
    {
        // With no buffer supplied, nothing is rendered.
        if (hitMap == null)
            return;

        Render(
            renderQuads,
            renderParams,
            width,
            height,
            RenderOutput.HitMap,
            default,
            hitMap,
            default,
            default,
            out _,
            out _);
    }

    public static void GenerateIlluminationMap(
        MultipartRenderQuadsWithTextures renderQuads,
        IsometricRenderParams renderParams,
        int imageWidth,
        int imageHeight,
        UnitVector3D sunVector,
        out IsometricIlluminationMap illuminationMap)
    {
        // Only this wrapper passes a sun vector; the map comes back through Render's second out
        // parameter.
        Render(
            renderQuads,
            renderParams,
            imageWidth,
            imageHeight,
            RenderOutput.IlluminationMap,
            default,
            default,
            default,
            sunVector,
            out _,
            out illuminationMap);
    }

    public static void GenerateTintIndexMap(
        MultipartRenderQuadsWithTextures renderQuads,
        IsometricRenderParams renderParams,
        int width,
        int height,
        Memory<byte>? tintMap)
    {
        // With no buffer supplied, nothing is rendered.
        if (tintMap == null)
            return;

        Render(
            renderQuads,
            renderParams,
            width,
            height,
            RenderOutput.TintIndexMap,
            default,
            default,
            tintMap,
            default,
            out _,
            out _);
    }

    /// <summary>
    /// Each member has its own bit value, so outputs can be combined with bitwise OR.
    /// </summary>
    [Flags]
    public enum RenderOutput
    {
        Image = 0x1,
        HitMap = 0x2,
        TintIndexMap = 0x4,
        AmbientOcclusionMap = 0x8,
        IlluminationMap = 0x10,
    }

    /// <summary>
    /// Returns the outward unit normal of a face: North is -Z, South +Z, West -X, East +X, Up +Y
    /// and Down -Y, which matches the axis mapping in DirectionTools. Any other value throws.
    /// </summary>
    private static UnitVector3D GetNormal(Direction direction)
    {
        switch (direction)
        {
            case Direction.North:
                return UnitVector3D.Create(0, 0, -1, float.PositiveInfinity);
            case Direction.South:
                return UnitVector3D.Create(0, 0, 1, float.PositiveInfinity);
            case Direction.West:
                return UnitVector3D.Create(-1, 0, 0, float.PositiveInfinity);
            case Direction.East:
                return UnitVector3D.Create(1, 0, 0, float.PositiveInfinity);
            case Direction.Up:
                return UnitVector3D.Create(0, 1, 0, float.PositiveInfinity);
            case Direction.Down:
                return UnitVector3D.Create(0, -1, 0, float.PositiveInfinity);
            default:
                throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
        }
    }

    public static void RenderImage(
        MultipartRenderQuadsWithTextures renderQuads,
        IsometricRenderParams renderParams,
        int width,
        int height,
        Memory<Rgba32> pixels,
        UnitVector3D sunVector,
        Rgb24? tintColor = null, 
        bool forceTintColor = false,
        double ambientLight = 1.0, 
        double directionalLight = 0.8f, 
        double shadingIntensity = 0.6f,
        bool forceMonochrome = false,
        bool forceNoAo = false,
        bool useWorldShading = true)
    {
        // Forwards every shading option unchanged and requests only the Image output.
        Render(renderQuads, renderParams, width, height, RenderOutput.Image, pixels, default, default, sunVector, 
            out _, out _,
            tintColor, forceTintColor, ambientLight, directionalLight, shadingIntensity, 
            forceMonochrome, forceNoAo, useWorldShading);
    }

    /// <summary>
    /// Builds the neighbor offsets that decide ambient occlusion at one quad vertex. (x0,y0,z0) is
    /// one step along the face normal. cx, cy and cz pick the side of the block the vertex sits on:
    /// -1 below 8 and +1 from 8 up. The three offsets are the two edge neighbors and the diagonal
    /// neighbor in the face plane, each shifted outward. Example: an Up vertex at (0,16,16) gives
    /// (-1,1,0), (0,1,1) and (-1,1,1).
    /// </summary>
    private static AoVertexRule CreateAoVertexRule(Direction direction, Point3D baseLocal)
    {
        int x0 = 0;
        int y0 = 0;
        int z0 = 0;

        switch (direction)
        {
            case Direction.Up:
                y0 = +1;
                break;
            case Direction.Down:
                y0 = -1;
                break;
            case Direction.North:
                z0 = -1;
                break;
            case Direction.South:
                z0 = +1;
                break;
            case Direction.West:
                x0 = -1;
                break;
            case Direction.East:
                x0 = +1;
                break;
        }

        int cx = baseLocal.X < 8 ? -1 : +1;
        int cy = baseLocal.Y < 8 ? -1 : +1;
        int cz = baseLocal.Z < 8 ? -1 : +1;

        if (direction == Direction.Up || direction == Direction.Down)
        {
            // quad sur plan XZ (Y fixe)
            return new AoVertexRule(
                direction,
                (float)baseLocal.X, (float)baseLocal.Y, (float)baseLocal.Z,
                x0 + cx, y0, z0,
                x0, y0, z0 + cz,
                x0 + cx, y0, z0 + cz
            );
        }
        else if (direction == Direction.North || direction == Direction.South)
        {
            // quad sur plan XY (Z fixe)
            return new AoVertexRule(
                direction,
                (float)baseLocal.X, (float)baseLocal.Y, (float)baseLocal.Z,
                x0 + cx, y0, z0,
                x0, y0 + cy, z0,
                x0 + cx, y0 + cy, z0
            );
        }
        else // West / East
        {
            // quad sur plan ZY (X fixe)
            return new AoVertexRule(
                direction,
                (float)baseLocal.X, (float)baseLocal.Y, (float)baseLocal.Z,
                x0, y0 + cy, z0,
                x0, y0, z0 + cz,
                x0, y0 + cy, z0 + cz
            );
        }
    }
    
    /// <summary>
    /// Returns the brightest directional shade that the sun produces on an axis-aligned
    /// cube face for the given camera view, or 1 when no face gets a positive shade.
    /// </summary>
    private static double GetSunVectorShadingNormalizationFactor(
        Vector3D sunVector,
        UnitVector3D cameraView)
    {
        double brightestVisibleCubeFace = 0;

        void UpdateForAxis(double sunAxis, double cameraAxis)
        {
            // An axis where the sun has no component cannot light either face on that axis, so it
            // is skipped.
            if (Math.Abs(sunAxis) <= 1e-9)
                return;

            // The face facing the sun on this axis is on the opposite side of the sun's sign,
            // so we either use the +axis vertex or the -axis vertex.
            double cameraVertexOnAxis = sunAxis > 0 ? -cameraAxis : cameraAxis;

            // Mapping the vertex position from {-1, 1} to {0, 1} gives the raw directional shade.
            // Taking the max across the three cube axes finds the best visible lit face.
            double rawShade = (cameraVertexOnAxis + 1) * 0.5;
            brightestVisibleCubeFace = Math.Max(brightestVisibleCubeFace, rawShade);
        }

        // Example: sun (0.5,-0.8,0) with camera (0.7,-0.6,0.4). X gives (-0.7+1)/2 = 0.15, Y gives
        // (-0.6+1)/2 = 0.2 and Z is skipped, so the factor is 0.2.
        UpdateForAxis(sunVector.X, cameraView.X);
        UpdateForAxis(sunVector.Y, cameraView.Y);
        UpdateForAxis(sunVector.Z, cameraView.Z);

        return brightestVisibleCubeFace > 1e-9 ? brightestVisibleCubeFace : 1.0;
    }

    /// <summary>
    /// Runs a Möller–Trumbore ray-triangle test from the target's world point along the sun vector
    /// against each caster. It returns true at the first hit whose texel or flat color is opaque,
    /// and false if no caster blocks the ray.
    /// </summary>
    private static bool IsOccluded(
        in ShadowPixel target,
        ReadOnlySpan<ShadowTriangle> casters,
        UnitVector3D sunVector)
    {
        var targetWorld = new Point3D(target.WorldX, target.WorldY, target.WorldZ);

        for (int casterIndex = 0; casterIndex < casters.Length; casterIndex++)
        {
            ShadowTriangle quad = casters[casterIndex];

            // Ray-triangle intersection from target vertex towards light
            Vector3D edge1 = quad.V1 - quad.V0;
            Vector3D edge2 = quad.V2 - quad.V0;

            Vector3D rayPVec = sunVector.CrossProduct(edge2);
            double det = edge1.DotProduct(rayPVec);
            // A near-zero determinant means the ray runs parallel to the triangle's plane, so
            // there can be no single hit.
            if (Math.Abs(det) < 1e-9)
                continue;

            double invDet = 1.0 / det;
            Vector3D tvec = targetWorld - quad.V0;
            double u = tvec.DotProduct(rayPVec) * invDet;
            // u and v are barycentric coordinates of the hit. The 1e-7 tolerance lets hits exactly
            // on shared edges still count.
            if (u < -1e-7 || u > 1 + 1e-7)
                continue;

            Vector3D qvec = tvec.CrossProduct(edge1);
            double v = sunVector.DotProduct(qvec) * invDet;
            if (v < -1e-7 || u + v > 1 + 1e-7)
                continue;

            // tRay is the distance along the ray. Hits at or behind the start (up to 0.0001) are
            // rejected so the surface holding the target point does not shadow itself.
            double tRay = edge2.DotProduct(qvec) * invDet;
            if (tRay <= 0.0001)
                continue;

            // The hit's UV is interpolated with weight w for V0, u for V1 and v for V2.
            double w = 1.0 - u - v;
            double u0 = w * quad.Uv0.X + u * quad.Uv1.X + v * quad.Uv2.X;
            double v0 = w * quad.Uv0.Y + u * quad.Uv1.Y + v * quad.Uv2.Y;

            // Without a texture, a triangle with a flat color is opaque, and one with neither
            // texture nor color blocks nothing.
            byte occluderPixelAlpha = (quad.Color.HasValue ? (byte)255 : (byte)0);
            if (quad.Texture is not null)
            {
                // UVs are in 0..16 block units and are scaled to texels; for example, u0 = 8 on a
                // 32-wide texture gives column 16. Clamping keeps u0 = 16 on the last column.
                int px = (int)(u0 * quad.Texture.Width / 16.0);
                int py = (int)(v0 * quad.Texture.Height / 16.0);
                px = Math.Clamp(px, 0, quad.Texture.Width - 1);
                py = Math.Clamp(py, 0, quad.Texture.Height - 1);
                occluderPixelAlpha = quad.Texture[px, py].A;
            }

            if (occluderPixelAlpha > 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// One triangle corner after projection: screen X/Y, depth, UV in block units, an ambient
    /// occlusion factor and the world position. RasterizeTriangle interpolates each field linearly
    /// across the triangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProjectedVertex
    {
        public float X;

        public float Y;
        public float Depth;
        public float U;
        public float V;
        public float AmbientOcclusion;

        public float WorldX;
        public float WorldY;
        public float WorldZ;
    }

    /// <summary>
    /// Fills every pixel whose center lies inside the projected triangle and passes the depth test.
    /// All buffers are indexed as py*width+px, except the hit buffer, which holds three floats per
    /// pixel. Empty spans and a null shadow buffer turn those outputs off, but the depth buffer is
    /// always read and written.
    /// </summary>
    private static void RasterizeTriangle(
        ProjectedVertex v1,
        ProjectedVertex v2,
        ProjectedVertex v3,
        Image<Rgba32>? texture,
        ReadOnlySpan<Rgba32> sourcePixels,
        bool sourceByColumn,
        Rgb24? tintColor,
        int tintIndex,
        Span<Rgba32> pixels,
        int width,
        int height,
        Span<float> depthBuffer,
        Span<float> hitBuffer,
        Span<AoPixel> aoBuffer,
        Span<byte> tintBuffer,
        ShadowPixel[]? shadowBuffer,
        UnitVector3D normal,
        int triangleIndex,
        float lightIntensity)
    {
        // Bounding Box
        float minX = MathF.Min(v1.X, MathF.Min(v2.X, v3.X));
        float maxX = MathF.Max(v1.X, MathF.Max(v2.X, v3.X));
        float minY = MathF.Min(v1.Y, MathF.Min(v2.Y, v3.Y));
        float maxY = MathF.Max(v1.Y, MathF.Max(v2.Y, v3.Y));

        // Pixel centers sit at +0.5, so this picks the first and last columns whose centers fall
        // inside the box; for example, minX 3.2 gives column 3 (center 3.5) and maxX 7.4 gives
        // column 6 (center 6.5).
        int startX = (int)MathF.Ceiling(minX - 0.5f);
        int endX = (int)MathF.Floor(maxX - 0.5f);
        int startY = (int)MathF.Ceiling(minY - 0.5f);
        int endY = (int)MathF.Floor(maxY - 0.5f);

        // Clip to the image. A triangle entirely off-screen leaves an empty range and draws
        // nothing.
        startX = Math.Max(startX, 0);
        endX = Math.Min(endX, width - 1);
        startY = Math.Max(startY, 0);
        endY = Math.Min(endY, height - 1);

        if (startX > endX || startY > endY)
            return;

        float y23 = v2.Y - v3.Y;
        float x32 = v3.X - v2.X;
        float y31 = v3.Y - v1.Y;
        float x13 = v1.X - v3.X;
        // det is twice the signed screen area and serves as the barycentric denominator.
        // Degenerate, near-zero-area triangles are skipped to avoid dividing by almost nothing.
        float det = (y23 * (v1.X - v3.X)) + (x32 * (v1.Y - v3.Y));

        if (Math.Abs(det) < 1e-6f)
            return;

        float invDet = 1.0f / det;

        // The weights are linear in x and y, so moving one pixel adds a constant step instead of
        // recomputing them. v3's weight is implicitly 1 - w1 - w2.
        float w1_stepX = y23 * invDet;
        float w1_stepY = x32 * invDet;
        float w2_stepX = y31 * invDet;
        float w2_stepY = x13 * invDet;

        float currentX = startX + 0.5f;
        float currentY = startY + 0.5f;

        // Weights at the center of the first pixel in the clipped box.
        float w1_row = ((y23 * (currentX - v3.X)) + (x32 * (currentY - v3.Y))) * invDet;
        float w2_row = ((y31 * (currentX - v3.X)) + (x13 * (currentY - v3.Y))) * invDet;

        // Each attribute equals v3's value + w1*(a1-a3) + w2*(a2-a3), so its per-pixel step is the
        // same combination of the weight steps. Depth, UV and AO are interpolated linearly in
        // screen space.
        float z1 = v1.Depth - v3.Depth;
        float z2 = v2.Depth - v3.Depth;
        float z_step_X = w1_stepX * z1 + w2_stepX * z2;
        float z_step_Y = w1_stepY * z1 + w2_stepY * z2;
        float z_row = v3.Depth + w1_row * z1 + w2_row * z2;

        float u1 = v1.U - v3.U;
        float u2 = v2.U - v3.U;
        float u_step_X = w1_stepX * u1 + w2_stepX * u2;
        float u_step_Y = w1_stepY * u1 + w2_stepY * u2;
        float u_row = v3.U + w1_row * u1 + w2_row * u2;

        float v1_uv = v1.V - v3.V;
        float v2_uv = v2.V - v3.V;
        float v_step_X = w1_stepX * v1_uv + w2_stepX * v2_uv;
        float v_step_Y = w1_stepY * v1_uv + w2_stepY * v2_uv;
        float v_row = v3.V + w1_row * v1_uv + w2_row * v2_uv;

        float ao1 = v1.AmbientOcclusion - v3.AmbientOcclusion;
        float ao2 = v2.AmbientOcclusion - v3.AmbientOcclusion;
        float ao_step_X = w1_stepX * ao1 + w2_stepX * ao2;
        float ao_step_Y = w1_stepY * ao1 + w2_stepY * ao2;
        float ao_row = v3.AmbientOcclusion + w1_row * ao1 + w2_row * ao2;

        bool storeHits = !hitBuffer.IsEmpty;
        bool storeAo = !aoBuffer.IsEmpty;
        int textureWidth = texture?.Width ?? 0;
        int textureHeight = texture?.Height ?? 0;

        // This equals the texture size divided by 16, which maps 0..16 UV units onto the whole
        // texture; for example, a 16-wide texture gives scale 1 and u = 8.5 samples column 8.
        float textureScaleX = textureWidth * 16.0f / 256.0f;
        float textureScaleY = textureHeight* 16.0f / 256.0f;

        for (int py = startY; py <= endY; py++)
        {
            float w1 = w1_row;
            float w2 = w2_row;
            float z = z_row;
            float tu = u_row;
            float tv = v_row;
            float aoValue = ao_row;

            int rowStart = py * width;
            int px = startX;
            int bufferIdx = rowStart + startX;

            while (px <= endX)
            {
                // Inside test plus depth test. A larger depth wins, and an equal depth overwrites,
                // so a later triangle replaces an earlier one at the same depth.
                if (w1 >= 0 && w2 >= 0 && w1 + w2 <= 1.0f && z >= depthBuffer[bufferIdx])
                {
                    // The tint color alone is opaque. Without a tint the start value has zero
                    // alpha, so the pixel is dropped unless a texture supplies a texel. A texture
                    // replaces the tint entirely rather than blending with it.
                    var color = tintColor is { } tint ? new Rgba32(tint.R, tint.G, tint.B) : default;

                    if (texture != null)
                    {
                        var textureX = (int)(tu * textureScaleX);
                        var textureY = (int)(tv * textureScaleY);
                        textureX = Math.Clamp(textureX, 0, textureWidth - 1);
                        textureY = Math.Clamp(textureY, 0, textureHeight - 1);
                        // When sourceByColumn is set, texels are read from sourcePixels at
                        // textureY*textureWidth+textureX instead of through the image indexer.
                        color = sourceByColumn ? sourcePixels[textureY * textureWidth + textureX] : texture[textureX, textureY];
                    }

                    // Transparent texels write nothing, not even depth, so geometry behind them
                    // stays visible and keeps its depth.
                    if (color.A != 0)
                    {
                        // The tint index is recorded only when a tint buffer is given and the
                        // index is non-negative.
                        if (!tintBuffer.IsEmpty && tintIndex >= 0)
                            tintBuffer[bufferIdx] = (byte)tintIndex;

                        // Apply lighting directly to pixel color
                        color.R = (byte)(color.R * lightIntensity);
                        color.G = (byte)(color.G * lightIntensity);
                        color.B = (byte)(color.B * lightIntensity);

                        color.R = (byte)(color.R * aoValue);
                        color.G = (byte)(color.G * aoValue);
                        color.B = (byte)(color.B * aoValue);

                        if (!pixels.IsEmpty)
                        {
                            pixels[bufferIdx] = color;
                        }

                        // Depth is written even when there is no color output, so map-only renders
                        // still keep the nearest surface per pixel.
                        depthBuffer[bufferIdx] = z;

                        if (storeHits)
                        {
                            // The world position is rebuilt from the same barycentric weights and
                            // stored divided by 16; for example, world X 8 is stored as 0.5.
                            float wx = v3.WorldX + (w1 * (v1.WorldX - v3.WorldX)) + (w2 * (v2.WorldX - v3.WorldX));
                            float wy = v3.WorldY + (w1 * (v1.WorldY - v3.WorldY)) + (w2 * (v2.WorldY - v3.WorldY));
                            float wz = v3.WorldZ + (w1 * (v1.WorldZ - v3.WorldZ)) + (w2 * (v2.WorldZ - v3.WorldZ));

                            int hitBase = bufferIdx * 3;
                            hitBuffer[hitBase] = (float)(wx / 16.0);
                            hitBuffer[hitBase + 1] = (float)(wy / 16.0);
                            hitBuffer[hitBase + 2] = (float)(wz / 16.0);
                        }

                        if (storeAo)
                        {
                            // Stores the triangle index and its two weights so ambient occlusion
                            // can be resolved per pixel later.
                            aoBuffer[bufferIdx] = new AoPixel(triangleIndex, w1, w2);
                        }

                        if (shadowBuffer != null)
                        {
                            // Records the visible surface point and the face normal, in the same
                            // fields that IsOccluded reads.
                            shadowBuffer[bufferIdx] = new ShadowPixel
                            {
                                HasSurface = true,
                                WorldX = v3.WorldX + (w1 * (v1.WorldX - v3.WorldX)) + (w2 * (v2.WorldX - v3.WorldX)),
                                WorldY = v3.WorldY + (w1 * (v1.WorldY - v3.WorldY)) + (w2 * (v2.WorldY - v3.WorldY)),
                                WorldZ = v3.WorldZ + (w1 * (v1.WorldZ - v3.WorldZ)) + (w2 * (v2.WorldZ - v3.WorldZ)),
                                NormalX = (float)normal.X,
                                NormalY = (float)normal.Y,
                                NormalZ = (float)normal.Z,
                            };
                        }
                    }
                }

                px++;
                bufferIdx++;

                w1 += w1_stepX;
                w2 += w2_stepX;
                z += z_step_X;
                tu += u_step_X;
                tv += v_step_X;
                aoValue += ao_step_X;
            }

            // Moves the row-start values down one pixel row.
            w1_row += w1_stepY;
            w2_row += w2_stepY;
            z_row += z_step_Y;
            u_row += u_step_Y;
            v_row += v_step_Y;
            ao_row += ao_step_Y;
        }
    }

    /// <summary>
    /// Per-pixel record of the frontmost drawn surface. HasSurface stays false where nothing opaque
    /// was drawn.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShadowPixel
    {
        public bool HasSurface;
        public float WorldX;
        public float WorldY;
        public float WorldZ;
        public float NormalX;
        public float NormalY;
        public float NormalZ;
    }
}
