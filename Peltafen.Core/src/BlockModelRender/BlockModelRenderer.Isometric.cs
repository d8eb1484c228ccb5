/*
 * Supplies the geometry pieces of an isometric block renderer: a shadow-map container, projection
 * bases, image sizing, per-vertex ambient-occlusion neighbour rules, a triangle rasterizer and a
 * light-ray occlusion test. IsometricProjection turns world points into screen coordinates through
 * its U and V axes, and CalculateImageSize uses the same axes to size the canvas for a 16-unit
 * block. RasterizeTriangle fills a colour buffer and a depth buffer, plus optional side buffers
 * for hit positions, AO samples, tint indices and shadow samples. All of these share one row-major
 * index, y * width + x. IsOccluded tests a recorded shadow sample against ShadowTriangle geometry.
 * BlockModelShadowMap stores one of three payload kinds next to a per-pixel depth array of the
 * same length.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Peltafen.Core.Textures;
using MathNet.Spatial.Euclidean;
using Peltafen.Common;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Helpers;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Point2D = MathNet.Spatial.Euclidean.Point2D;
using Point3D = MathNet.Spatial.Euclidean.Point3D;
using UnitVector3D = MathNet.Spatial.Euclidean.UnitVector3D;
using Vector3D = MathNet.Spatial.Euclidean.Vector3D;

namespace Peltafen.Core.BlockModelRender;

/// <summary>
/// Immutable result of a shadow projection. It holds one payload array chosen by Mode and one depth
/// per pixel, along with the ray direction, resolution, bounds and basis vectors it was built with.
/// </summary>
public class BlockModelShadowMap
{
    /// <summary>
    /// Constructor for the bitmask form. The alpha and colour payloads are passed as null so that
    /// the main constructor's Bitmask check passes.
    /// </summary>
    public BlockModelShadowMap(
        BitArray bits,
        float[] occluderDepths,
        UnitVector3D rayVector,
        int resolution,
        double minX,
        double maxX,
        double minY,
        double maxY,
        Vector3D basisU,
        Vector3D basisV)
    : this(
        BlockModelShadowMapMode.Bitmask,
        bits,
        null,
        null,
        occluderDepths,
        rayVector,
        resolution,
        minX,
        maxX,
        minY,
        maxY,
        basisU,
        basisV)
    {
    }

    public BlockModelShadowMap(
        BlockModelShadowMapMode mode,
        BitArray? bits,
        byte[]? alphaValues,
        Rgba32[]? colors,
        float[] occluderDepths,
        UnitVector3D rayVector,
        int resolution,
        double minX,
        double maxX,
        double minY,
        double maxY,
        Vector3D basisU,
        Vector3D basisV)
    {
        // Exactly one payload must be present, and it must match the mode. For example, Alpha with
        // a non-null bits array falls to the default arm and throws. The chosen payload's length
        // becomes the pixel count that the depth array is checked against.
        var payloadLength = mode switch
        {
            BlockModelShadowMapMode.Bitmask when bits != null && alphaValues == null && colors == null
                => bits.Length,
            BlockModelShadowMapMode.Alpha when bits == null && alphaValues != null && colors == null
                => alphaValues.Length,
            BlockModelShadowMapMode.Color when bits == null && alphaValues == null && colors != null
                => colors.Length,
            _ => throw new ArgumentException(
                "The shadow map must contain exactly the payload required by its mode.",
                nameof(mode)),
        };

        // Depths are indexed by the same pixel index as the payload, so a length mismatch is
        // rejected here instead of surfacing later in GetColor or a depth lookup.
        if (occluderDepths.Length != payloadLength)
        {
            throw new ArgumentException(
                "Depth map size must match the shadow map payload size.",
                nameof(occluderDepths));
        }

        Mode = mode;
        Bits = bits;
        AlphaValues = alphaValues;
        Colors = colors;
        OccluderDepths = occluderDepths;
        RayVector = rayVector;
        Resolution = resolution;
        MinX = minX;
        MaxX = maxX;
        MinY = minY;
        MaxY = maxY;
        BasisU = basisU;
        BasisV = basisV;
    }

    public BlockModelShadowMapMode Mode { get; }
    public BitArray? Bits { get; }
    public byte[]? AlphaValues { get; }
    public Rgba32[]? Colors { get; }
    /// <summary>
    /// Derived from the depth array, which the constructor forces to equal the payload length.
    /// </summary>
    public int PixelCount => OccluderDepths.Length;
    public float[] OccluderDepths { get; }
    public UnitVector3D RayVector { get; }
    public int Resolution { get; }
    public double MinX { get; }
    public double MaxX { get; }
    public double MinY { get; }
    public double MaxY { get; }
    public Vector3D BasisU { get; }
    public Vector3D BasisV { get; }

    /// <summary>
    /// Expands any payload kind to a colour. A set bit gives opaque black and a clear bit gives
    /// default, with all channels 0. An alpha byte gives black with that alpha. Color mode returns
    /// the stored value. pixelIndex must be below PixelCount.
    /// </summary>
    public Rgba32 GetColor(int pixelIndex)
    {
        return Mode switch
        {
            BlockModelShadowMapMode.Bitmask => Bits![pixelIndex]
                ? new Rgba32(0, 0, 0, byte.MaxValue)
                : default,
            BlockModelShadowMapMode.Alpha => new Rgba32(0, 0, 0, AlphaValues![pixelIndex]),
            BlockModelShadowMapMode.Color => Colors![pixelIndex],
            _ => throw new ArgumentOutOfRangeException(nameof(Mode), Mode, null),
        };
    }
}

public static partial class IsometricBlockModelRenderer
{
    /// <summary>
    /// Snapshot of a triangle used as a shadow caster: the world positions and texture coordinates
    /// of its corners, plus either a texture or a flat colour for the alpha test in IsOccluded.
    /// </summary>
    private readonly struct ShadowTriangle(
        Vertex v0,
        Vertex v1,
        Vertex v2,
        Image<Rgba32>? texture,
        Rgba32? color)
    {
        public Point3D V0 { get; } = v0.WorldPos;
        public Point3D V1 { get; } = v1.WorldPos;
        public Point3D V2 { get; } = v2.WorldPos;
        public Point2D Uv0 { get; } = v0.UV;
        public Point2D Uv1 { get; } = v1.UV;
        public Point2D Uv2 { get; } = v2.UV;
        public Image<Rgba32>? Texture { get; } = texture;
        public Rgba32? Color { get; } = color;
    }

    /// <summary>
    /// Calculates the image size needed for a rendered unit block, including padding for
    /// edge coverage.
    /// </summary>
    public static Size CalculateImageSize(IsometricRenderParams renderParams)
    {
        var projection = renderParams.Projection;
        var u = projection.U;
        var v = projection.V;

        var uMin = double.MaxValue;
        var uMax = double.MinValue;
        var vMin = double.MaxValue;
        var vMax = double.MinValue;

        // The eight corners of a block spanning -8..8 on each axis, a 16-unit cube centred on the
        // origin, whose projected extent sets the canvas size.
        Span<Point3D> corners =
        [
            new(-8, -8, -8), new(8, -8, -8), new(8, 8, -8), new(-8, 8, -8),
            new(-8, -8, 8), new(8, -8, 8), new(8, 8, 8), new(-8, 8, 8),
        ];

        for (var i = 0; i < corners.Length; i++)
        {
            var corner = corners[i];

            // Dot products with the projection's screen axes, the same values ProjectX and
            // ProjectY give.
            var projectedU = corner.X * u.X + corner.Y * u.Y + corner.Z * u.Z;
            var projectedV = corner.X * v.X + corner.Y * v.Y + corner.Z * v.Z;

            if (projectedU < uMin)
            {
                uMin = projectedU;
            }

            if (projectedU > uMax)
            {
                uMax = projectedU;
            }

            if (projectedV < vMin)
            {
                vMin = projectedV;
            }

            if (projectedV > vMax)
            {
                vMax = projectedV;
            }
        }

        // Scale converts projected units to pixels, 2 pixels of padding are added, and odd sizes
        // are bumped up to even. Example: an extent of 22.6 at scale 1 gives ceil(22.6) + 2 = 25,
        // which rounds up to 26.
        var width = (int)Math.Ceiling((uMax - uMin) * renderParams.Scale) + 2;
        var height = (int)Math.Ceiling((vMax - vMin) * renderParams.Scale) + 2;

        if (width % 2 != 0)
        {
            width++;
        }

        if (height % 2 != 0)
        {
            height++;
        }

        return new Size(width, height);
    }

    /// <summary>
    /// Screen-space vertex fed to RasterizeTriangle. X and Y are in pixels, Depth drives the depth
    /// test, U and V are texture coordinates where 16 spans the whole texture, AmbientOcclusion is
    /// a colour multiplier, and the world position feeds hit and shadow sampling.
    /// </summary>
    private struct ProjectedVertex
    {
        public float X, Y;
        public float Depth;
        public float U, V;
        public float AmbientOcclusion;

        public float WorldX, WorldY, WorldZ;
    }

    /// <summary>
    /// Per-pixel record of the surface that RasterizeTriangle last wrote there. HasSurface stays
    /// false where no triangle wrote a sample.
    /// </summary>
    private struct ShadowPixel
    {
        public bool HasSurface;
        public float WorldX, WorldY, WorldZ;
        public float NormalX, NormalY, NormalZ;
    }

    /// <summary>
    /// Returns the highest light level among the cube faces visible from viewDirection. A face's
    /// level maps the light component along its normal from -1..1 to 0..1. On each axis the visible
    /// face points against the view component, hence the sign flip. Example: view (1, -1, 1) and
    /// light (0, 1, 0) give 0.5 for the X and Z faces and 1 for the Y face, so the result is 1.
    /// Axes the view runs parallel to are skipped, and a result near zero falls back to 1.
    /// </summary>
    private static double GetSunVectorShadingNormalizationFactor(
        Vector3D viewDirection,
        UnitVector3D lightDirection)
    {
        var brightestVisibleCubeFace = 0.0;

        void UpdateForAxis(double viewComponent, double lightComponent)
        {
            if (Math.Abs(viewComponent) <= 1e-9)
            {
                return;
            }

            var faceDirectionComponent = viewComponent > 0 ? -lightComponent : lightComponent;
            var cubeFaceLight = (faceDirectionComponent + 1) * 0.5;
            brightestVisibleCubeFace = Math.Max(brightestVisibleCubeFace, cubeFaceLight);
        }

        UpdateForAxis(viewDirection.X, lightDirection.X);
        UpdateForAxis(viewDirection.Y, lightDirection.Y);
        UpdateForAxis(viewDirection.Z, lightDirection.Z);

        return brightestVisibleCubeFace > 1e-9
            ? brightestVisibleCubeFace
            : 1;
    }

    /// <summary>
    /// Builds the AO rule for a face vertex: the face normal as a unit step, plus three neighbour
    /// offsets one step along that normal. The offsets are the two edge neighbours in the face
    /// plane and the diagonal between them. Coordinates are in 0..16 model units, so comparing with
    /// 8 picks the side of the block the vertex lies on.
    /// </summary>
    private static AoVertexRule CreateAoVertexRule(Direction direction, Point3D position)
    {
        int dirX = 0, dirY = 0, dirZ = 0;
        switch (direction)
        {
            case Direction.Up: dirY = 1; break;
            case Direction.Down: dirY = -1; break;
            case Direction.North: dirZ = -1; break;
            case Direction.South: dirZ = 1; break;
            case Direction.West: dirX = -1; break;
            case Direction.East: dirX = 1; break;
        }

        // A coordinate of exactly 8 counts as the positive side.
        int dx = position.X < 8 ? -1 : 1;
        int dy = position.Y < 8 ? -1 : 1;
        int dz = position.Z < 8 ? -1 : 1;

        // Each face varies the two axes that lie in its plane: X and Z for Up/Down, X and Y for
        // North/South, and Y and Z for West/East.
        if (direction == Direction.Up || direction == Direction.Down)
        {
            return new AoVertexRule(
                direction,
                (float)position.X, (float)position.Y, (float)position.Z,
                dirX + dx, dirY, dirZ,
                dirX, dirY, dirZ + dz,
                dirX + dx, dirY, dirZ + dz);
        }
        else if (direction == Direction.North || direction == Direction.South)
        {
            return new AoVertexRule(
                direction,
                (float)position.X, (float)position.Y, (float)position.Z,
                dirX + dx, dirY, dirZ,
                dirX, dirY + dy, dirZ,
                dirX + dx, dirY + dy, dirZ);
        }
        else // West/East
        {
            return new AoVertexRule(
                direction,
                (float)position.X, (float)position.Y, (float)position.Z,
                dirX, dirY + dy, dirZ,
                dirX, dirY, dirZ + dz,
                dirX, dirY + dy, dirZ + dz);
        }
    }

    /// <summary>
    /// Casts a ray from the pixel's world point along lightDirection and reports whether any caster
    /// triangle blocks it, using the Möller–Trumbore test. It returns at the first opaque hit in
    /// list order, not the nearest one, and transparent texels let the ray pass. A triangle with
    /// neither texture nor colour has alpha 0 and never blocks.
    /// </summary>
    private static bool IsOccluded(
        in ShadowPixel pixel,
        ReadOnlySpan<ShadowTriangle> triangles,
        UnitVector3D lightDirection)
    {
        var rayOrigin = new Point3D(pixel.WorldX, pixel.WorldY, pixel.WorldZ);

        for (int i = 0; i < triangles.Length; i++)
        {
            var tri = triangles[i];

            var e1 = tri.V1 - tri.V0;
            var e2 = tri.V2 - tri.V0;
            var pvec = lightDirection.CrossProduct(e2);
            var det = e1.DotProduct(pvec);

            // Check if ray is parallel to triangle
            if (Math.Abs(det) < 1e-9)
            {
                continue;
            }

            var invDet = 1.0 / det;
            var tvec = rayOrigin - tri.V0;
            // u and v are the barycentric weights of V1 and V2. The small tolerance also accepts
            // points on an edge or just past it.
            var u = tvec.DotProduct(pvec) * invDet;

            if (u < -0.0000001 || u > 1.0000001)
            {
                continue;
            }

            var qvec = tvec.CrossProduct(e1);
            var v = lightDirection.DotProduct(qvec) * invDet;

            if (v < -0.0000001 || u + v > 1.0000001)
            {
                continue;
            }

            // t is the distance along the ray, so only hits in front of the origin count.
            var t = e2.DotProduct(qvec) * invDet;

            // Bias against self-occlusion
            if (t <= 0.0001)
            {
                continue;
            }

            // w is V0's weight, so the UV at the hit point is interpolated with the same weights
            // as the position.
            var w = 1.0 - u - v;
            var px = w * tri.Uv0.X + u * tri.Uv1.X + v * tri.Uv2.X;
            var py = w * tri.Uv0.Y + u * tri.Uv1.Y + v * tri.Uv2.Y;

            // Flat-coloured casters use the colour's alpha, and a missing colour counts as fully
            // transparent.
            byte occluderAlpha = tri.Color?.A ?? 0;

            if (tri.Texture != null)
            {
                // UVs run 0..16 across the texture, so px * width / 16 picks the texel, and
                // clamping covers hits at or past the edge. Example: px = 8 on a 16-pixel-wide
                // texture gives column 8.
                var tx = Math.Clamp(
                    (int)(px * tri.Texture.Width / 16.0),
                    0,
                    tri.Texture.Width - 1);

                var ty = Math.Clamp(
                    (int)(py * tri.Texture.Height / 16.0),
                    0,
                    tri.Texture.Height - 1);

                occluderAlpha = tri.Texture[tx, ty].A;
            }

            if (occluderAlpha == 0)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Fills one screen triangle into the colour buffer with a depth test, writing only to side
    /// buffers that are non-empty or non-null. Barycentric weights, depth, UV and AO are linear
    /// over the screen. Each is therefore computed once at the first pixel centre and then advanced
    /// by constant per-pixel and per-row steps. hitMap holds three floats per pixel.
    /// </summary>
    private static void RasterizeTriangle(
        ProjectedVertex v0, ProjectedVertex v1, ProjectedVertex v2,
        Image<Rgba32>? texture, ReadOnlySpan<Rgba32> texturePixels, bool hasContiguousTexture, Rgba32? quadColor, int tintIndex,
        Span<Rgba32> pixels, int width, int height,
        Span<float> depthBuffer, Span<float> hitMap, Span<AoPixel> aoPixels, Span<byte> tintIndexMap,
        ShadowPixel[]? shadowPixels, UnitVector3D unitNormal, int aoVertexRuleIndex, float shadingFactor)
    {
        var minX = MathF.Min(v0.X, MathF.Min(v1.X, v2.X));
        var maxX = MathF.Max(v0.X, MathF.Max(v1.X, v2.X));
        var minY = MathF.Min(v0.Y, MathF.Min(v1.Y, v2.Y));
        var maxY = MathF.Max(v0.Y, MathF.Max(v1.Y, v2.Y));

        // A triangle covers a pixel centre at x + 0.5, so ceil(min - 0.5) and
        // floor(max - 0.5) are the exact inclusive pixel bounds. Centres outside
        // the triangle must not be shaded.
        var iMinX = (int)MathF.Ceiling(minX - 0.5f);
        // Example: minX 2.3 gives column 2 (centre 2.5), and maxX 5.4 gives column 4 (centre 4.5),
        // because the centre at 5.5 lies past the edge.
        var iMaxX = (int)MathF.Floor(maxX - 0.5f);
        var iMinY = (int)MathF.Ceiling(minY - 0.5f);
        var iMaxY = (int)MathF.Floor(maxY - 0.5f);

        // Clips to the image. A triangle entirely off-screen ends up with an empty range and
        // returns.
        iMinX = Math.Max(iMinX, 0);
        iMaxX = Math.Min(iMaxX, width - 1);
        iMinY = Math.Max(iMinY, 0);
        iMaxY = Math.Min(iMaxY, height - 1);

        if (iMinX > iMaxX || iMinY > iMaxY) return;

        // Barycentric calculation next
        var dy12 = v1.Y - v2.Y;
        var dx21 = v2.X - v1.X;
        var dy20 = v2.Y - v0.Y;
        var dx02 = v0.X - v2.X;

        // Twice the signed area of the triangle. A value near zero means the corners are collinear
        // and there is nothing to fill.
        var denominator = dy12 * (v0.X - v2.X) + dx21 * (v0.Y - v2.Y);
        if (MathF.Abs(denominator) < 1e-6f)
        {
            return; // Degenerate triangle.
        }

        var denominatorReciprocal = 1.0f / denominator;
        // baryU is v0's weight and baryV is v1's, leaving v2 with 1 - baryU - baryV. That is why
        // every interpolation below starts from v2's value.
        var baryUStepX = dy12 * denominatorReciprocal;
        var baryUStepY = dx21 * denominatorReciprocal;
        var baryVStepX = dy20 * denominatorReciprocal;
        var baryVStepY = dx02 * denominatorReciprocal;

        var startSampleX = iMinX + 0.5f;
        var startSampleY = iMinY + 0.5f;
        var rowStartBaryU = (dy12 * (startSampleX - v2.X) + dx21 * (startSampleY - v2.Y))
            * denominatorReciprocal;
        var rowStartBaryV = (dy20 * (startSampleX - v2.X) + dx02 * (startSampleY - v2.Y))
            * denominatorReciprocal;

        var depthDelta0 = v0.Depth - v2.Depth;
        var depthDelta1 = v1.Depth - v2.Depth;
        var depthStepX = baryUStepX * depthDelta0 + baryVStepX * depthDelta1;
        var depthStepY = baryUStepY * depthDelta0 + baryVStepY * depthDelta1;
        // Each attribute follows v2 + baryU * (a0 - a2) + baryV * (a1 - a2), so its steps follow
        // directly from the barycentric steps.
        var rowDepth = v2.Depth + rowStartBaryU * depthDelta0 + rowStartBaryV * depthDelta1;

        var texUDelta0 = v0.U - v2.U;
        var texUDelta1 = v1.U - v2.U;
        var texUStepX = baryUStepX * texUDelta0 + baryVStepX * texUDelta1;
        var texUStepY = baryUStepY * texUDelta0 + baryVStepY * texUDelta1;
        var rowU = v2.U + rowStartBaryU * texUDelta0 + rowStartBaryV * texUDelta1;

        var texVDelta0 = v0.V - v2.V;
        var texVDelta1 = v1.V - v2.V;
        var texVStepX = baryUStepX * texVDelta0 + baryVStepX * texVDelta1;
        var texVStepY = baryUStepY * texVDelta0 + baryVStepY * texVDelta1;
        var rowV = v2.V + rowStartBaryU * texVDelta0 + rowStartBaryV * texVDelta1;

        var aoDelta0 = v0.AmbientOcclusion - v2.AmbientOcclusion;
        var aoDelta1 = v1.AmbientOcclusion - v2.AmbientOcclusion;
        var aoStepX = baryUStepX * aoDelta0 + baryVStepX * aoDelta1;
        var aoStepY = baryUStepY * aoDelta0 + baryVStepY * aoDelta1;
        var rowAo = v2.AmbientOcclusion + rowStartBaryU * aoDelta0 + rowStartBaryV * aoDelta1;

        var hasHitMap = !hitMap.IsEmpty;
        var hasAoPixels = !aoPixels.IsEmpty;
        var textureWidth = texture?.Width ?? 0;
        var textureHeight = texture?.Height ?? 0;
        // Prescaled so that a UV in 0..16 maps straight to a texel column or row.
        var textureWidthFloat = textureWidth * (1.0f / 16.0f);
        var textureHeightFloat = textureHeight * (1.0f / 16.0f);

        for (var y = iMinY; y <= iMaxY; y++)
        {
            var currentBaryU = rowStartBaryU;
            var currentBaryV = rowStartBaryV;
            var currentDepth = rowDepth;
            var currentU = rowU;
            var currentV = rowV;
            var currentAo = rowAo;
            var itemIndex = y * width + iMinX;

            for (var x = iMinX; x <= iMaxX; x++)
            {
                // Pixels outside the triangle, or with a depth below the stored one, are skipped,
                // so larger depth values win. The skip paths must still advance every accumulator,
                // or later pixels in the row would be interpolated from the wrong position.
                if (currentBaryU < 0 || currentBaryV < 0 ||
                    currentBaryU + currentBaryV > 1.0f ||
                    currentDepth < depthBuffer[itemIndex])
                {
                    currentBaryU += baryUStepX;
                    currentBaryV += baryVStepX;
                    currentDepth += depthStepX;
                    currentU += texUStepX;
                    currentV += texVStepX;
                    currentAo += aoStepX;
                    itemIndex++;
                    continue;
                }

                // UV could be sampled everywhere -- including outside the quad and even outside the tile via
                // interpolation
                Rgba32 color;

                if (texture != null)
                {
                    var tx = Math.Clamp(
                        (int)(currentU * textureWidthFloat),
                        0,
                        textureWidth - 1);

                    var ty = Math.Clamp(
                        (int)(currentV * textureHeightFloat),
                        0,
                        textureHeight - 1);

                    // With a contiguous pixel span the texel is read directly; otherwise the image
                    // indexer is used.
                    color = hasContiguousTexture
                        ? texturePixels[ty * textureWidth + tx]
                        : texture[tx, ty];
                }
                else
                {
                    color = quadColor.GetValueOrDefault();
                }

                // Fully transparent texels leave colour, depth and every side buffer untouched, so
                // whatever lies behind stays visible. Partial alpha is written as is, with no
                // blending.
                if (color.A == 0)
                {
                    currentBaryU += baryUStepX;
                    currentBaryV += baryVStepX;
                    currentDepth += depthStepX;
                    currentU += texUStepX;
                    currentV += texVStepX;
                    currentAo += aoStepX;
                    itemIndex++;
                    continue;
                }

                // Tint indices are recorded only when the map exists and the face is tinted; a
                // negative tintIndex leaves the entry as it was.
                if (!tintIndexMap.IsEmpty && tintIndex >= 0)
                {
                    tintIndexMap[itemIndex] = (byte)tintIndex;
                }

                // RGB is scaled by the face shading and then by the interpolated AO, truncating to
                // a byte each time, while alpha stays unchanged. Example: R 200 with shading 0.8
                // and AO 0.5 becomes 160 and then 80.
                color.R = (byte)(color.R * shadingFactor);
                color.G = (byte)(color.G * shadingFactor);
                color.B = (byte)(color.B * shadingFactor);

                color.R = (byte)(color.R * currentAo);
                color.G = (byte)(color.G * currentAo);
                color.B = (byte)(color.B * currentAo);

                pixels[itemIndex] = color;
                depthBuffer[itemIndex] = currentDepth;

                // Sample world position
                if (hasHitMap)
                {
                    // Interpolate world position from the barycentric coordinates
                    var wx = v2.WorldX + currentBaryU * (v0.WorldX - v2.WorldX) + currentBaryV * (v1.WorldX - v2.WorldX);
                    var wy = v2.WorldY + currentBaryU * (v0.WorldY - v2.WorldY) + currentBaryV * (v1.WorldY - v2.WorldY);
                    var wz = v2.WorldZ + currentBaryU * (v0.WorldZ - v2.WorldZ) + currentBaryV * (v1.WorldZ - v2.WorldZ);

                    // Three floats per pixel in block units, meaning model coordinates divided by
                    // 16.
                    var baseHit = itemIndex * 3;
                    hitMap[baseHit + 0] = (float)(wx / 16.0);
                    hitMap[baseHit + 1] = (float)(wy / 16.0);
                    hitMap[baseHit + 2] = (float)(wz / 16.0);
                }

                // Sample AO pixels
                if (hasAoPixels)
                {
                    aoPixels[itemIndex] = new AoPixel(aoVertexRuleIndex, currentBaryU, currentBaryV);
                }

                // Sample shadow pixels
                if (shadowPixels != null)
                {
                    var wx = v2.WorldX + currentBaryU * (v0.WorldX - v2.WorldX) + currentBaryV * (v1.WorldX - v2.WorldX);
                    var wy = v2.WorldY + currentBaryU * (v0.WorldY - v2.WorldY) + currentBaryV * (v1.WorldY - v2.WorldY);
                    var wz = v2.WorldZ + currentBaryU * (v0.WorldZ - v2.WorldZ) + currentBaryV * (v1.WorldZ - v2.WorldZ);

                    // Unlike the hit map, shadow samples keep model units, not divided by 16, and
                    // also carry the face normal.
                    shadowPixels[itemIndex] = new ShadowPixel
                    {
                        HasSurface = true,
                        WorldX = wx,
                        WorldY = wy,
                        WorldZ = wz,
                        NormalX = (float)unitNormal.X,
                        NormalY = (float)unitNormal.Y,
                        NormalZ = (float)unitNormal.Z
                    };
                }

                currentBaryU += baryUStepX;
                currentBaryV += baryVStepX;
                currentDepth += depthStepX;
                currentU += texUStepX;
                currentV += texVStepX;
                currentAo += aoStepX;
                itemIndex++;
            }
            // Row accumulators advance by the per-row steps, and each row's inner values restart
            // from them.
            rowStartBaryU += baryUStepY;
            rowStartBaryV += baryVStepY;
            rowDepth += depthStepY;
            rowU += texUStepY;
            rowV += texVStepY;
            rowAo += aoStepY;
        }
    }
}

/// <remarks>
/// Coordinates follow ImageSharp's convention, increasing x to the right and y downwards.
/// </remarks>
public readonly struct IsometricProjection
{
    private const double SingularTolerance = 1e-12;

    private IsometricProjection(
        IsometricProjectionKind kind,
        Vector3D u,
        Vector3D v,
        Vector3D w)
    {
        Kind = kind;
        U = u;
        V = v;
        W = w;
    }

    /// <summary>
    /// U and V are the world directions whose dot products give screen x and y. In both factories,
    /// W is the unit vector -(U × V).
    /// </summary>
    public IsometricProjectionKind Kind { get; }
    public Vector3D U { get; }
    public Vector3D V { get; }
    public Vector3D W { get; }
    /// <summary>
    /// Determinant of the 2x2 map from world (X, Z) to screen (x, y) at a fixed world Y. It works
    /// out to -sin(pitch) for axonometric projections and -1 for cabinet ones.
    /// </summary>
    public double HorizontalDeterminant => U.X * V.Z - U.Z * V.X;

    public double ProjectX(double x, double y, double z) => x * U.X + y * U.Y + z * U.Z;
    public double ProjectY(double x, double y, double z) => x * V.X + y * V.Y + z * V.Z;

    /// <summary>
    /// Inverts the projection on the plane at height worldY by removing that height's contribution
    /// and solving the 2x2 system with Cramer's rule. The returned X is world X and the returned Y
    /// is world Z. It throws when the determinant is near zero, for example in an axonometric view
    /// with pitch 0.
    /// </summary>
    public (double X, double Y) UnprojectHorizontal(double projectedX, double projectedY,
        double worldY)
    {
        var localX = projectedX - worldY * U.Y;
        var localY = projectedY - worldY * V.Y;
        var determinant = HorizontalDeterminant;
        if (Math.Abs(determinant) < SingularTolerance)
        {
            throw new InvalidOperationException(
                "The projection cannot be inverted on a horizontal plane.");
        }

        return ((localX * V.Z - localY * U.Z) / determinant,
            (U.X * localY - V.X * localX) / determinant);
    }

    /// <summary>
    /// Angles are in radians. U is the horizontal screen axis turned by yaw, V is tilted by pitch,
    /// and the three vectors are orthonormal. Example: pitch 0 and yaw 0 give U = (1, 0, 0), V =
    /// (0, 1, 0) and W = (0, 0, -1).
    /// </summary>
    public static IsometricProjection CreateAxonometric(double pitch, double yaw)
    {
        var cp = Math.Cos(pitch);
        var sp = Math.Sin(pitch);
        var cy = Math.Cos(yaw);
        var sy = Math.Sin(yaw);

        return new IsometricProjection(
            IsometricProjectionKind.Axonometric,
            new Vector3D(cy, 0, -sy),
            new Vector3D(-sy * sp, cp, -cy * sp),
            new Vector3D(-sy * cp, -sp, -cy * cp));
    }

    /// <summary>
    /// viewAngle is in degrees and rotates the horizontal parts of both axes, while recessionX and
    /// recessionY add world Y into screen x and y. Example: angle 0 gives U = (1, 0.5, 0) and V =
    /// (0, 0.5, -1). The axes are not orthonormal, but the horizontal determinant is always -1, so
    /// UnprojectHorizontal works for every angle.
    /// </summary>
    public static IsometricProjection CreateCabinet(int viewAngle, double recessionX = 0.5,
        double recessionY = 0.5)
    {
        if (!double.IsFinite(recessionX))
        {
            throw new ArgumentOutOfRangeException(nameof(recessionX));
        }

        if (!double.IsFinite(recessionY))
        {
            throw new ArgumentOutOfRangeException(nameof(recessionY));
        }

        var angleRad = viewAngle * Math.PI / 180.0;
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);

        var uDir = new Vector3D(cos, recessionX, -sin);
        var vDir = new Vector3D(-sin, recessionY, -cos);

        // Screen x points right and y points down. W is the unit vector perpendicular to both
        // screen axes, pointing against their cross product.
        var worldW = uDir.CrossProduct(vDir);
        var normalW = new Vector3D(-worldW.X, -worldW.Y, -worldW.Z).Normalize().ToVector3D();

        return new IsometricProjection(
            IsometricProjectionKind.Cabinet,
            uDir,
            vDir,
            normalW);
    }
}
