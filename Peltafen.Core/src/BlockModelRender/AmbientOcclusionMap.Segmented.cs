/*
 * Turns pixel coordinates into a flat pixel index and derives how exposed a point on a block face
 * is to open neighbouring columns. The public overloads check bounds, then compute a row-major
 * index and pass it to the index-based overloads. The private helpers work in a 16-unit model
 * space. EdgeWeight gives a linear falloff near a face border, IsOpen reads the neighbour bitmap,
 * and ApplyCorner blends in diagonal neighbours. The top face takes the strongest edge or corner
 * term, while the side faces start from the straight neighbour and blend toward the two corner
 * neighbours.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Peltafen.Core.BlockModelRender;

public sealed partial class AmbientOcclusionMap
{
    public float GetAmbientOcclusion(int x, int y, ulong neighborMap)
    {
        // The unsigned cast makes a negative value huge (x = -1 becomes 4294967295), so one
        // comparison rejects both negative and too-large values.
        if ((uint)x >= (uint)Width)
            throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));

        // Row-major index: with Width 16, x = 3 and y = 2 give 2 * 16 + 3 = 35.
        return GetAmbientOcclusion(y * Width + x, neighborMap);
    }

    public float GetTopEdgeExposure(int x, int y, ulong neighborMap, float edgeWidth)
    {
        if ((uint)x >= (uint)Width)
            throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));

        return GetTopEdgeExposure(y * Width + x, neighborMap, edgeWidth);
    }

    private static float GetTopFaceExposure(
        float modelX,
        float modelZ,
        ulong neighborMap,
        float edgeWidth
    )
    {
        // Each weight measures distance to one face border: modelX for -X and 16 - modelX for +X.
        // With edgeWidth 4 and modelX 1, nx = 0.75 and px = clamp(1 - 15/4) = 0.
        var nx = EdgeWeight(modelX, edgeWidth);
        var px = EdgeWeight(16f - modelX, edgeWidth);
        var nz = EdgeWeight(modelZ, edgeWidth);
        var pz = EdgeWeight(16f - modelZ, edgeWidth);

        // The result is the largest of the four edge terms and four corner terms, starting from 0.
        // A corner uses the smaller of its two edge weights, so it counts only near both borders
        // at once.
        return MathF.Max(MathF.Max(
                MathF.Max(
                    MathF.Max(
                        MathF.Max(MathF.Max(MathF.Max(MathF.Max(0f, nx * IsOpen(neighborMap, -1, 0)), px * IsOpen(neighborMap, 1, 0)), nz * IsOpen(neighborMap, 0, -1)), pz * IsOpen(neighborMap, 0, 1)),
                        MathF.Min(nx, nz) * IsOpen(neighborMap, -1, -1)
                    ),
                    MathF.Min(px, nz) * IsOpen(neighborMap, 1, -1)
                ),
                MathF.Min(nx, pz) * IsOpen(neighborMap, -1, 1)
            ),
            MathF.Min(px, pz) * IsOpen(neighborMap, 1, 1)
        );
    }

    private static float GetSideFaceExposure(
        float horizontalPosition,
        float modelY,
        int normalX,
        int normalZ,
        ulong neighborMap,
        float edgeWidth
    )
    {
        // Weight toward the modelY = 16 border. When the point is farther than edgeWidth from that
        // border, nothing else can contribute, so the method returns early.
        var bottomExposure = EdgeWeight(16f - modelY, edgeWidth);
        if (bottomExposure == 0f)
            return 0f;

        // The tangent is perpendicular to the normal. For normal (1, 0) it is (0, -1), so the
        // corner neighbours become (1, -1) and (1, 1).
        var tangentDirectionX = normalZ == 0 ? 0 : -1;
        var tangentDirectionZ = normalX == 0 ? 0 : -1;

        // Base exposure comes from the neighbour straight along the normal, scaled by the vertical
        // weight.
        var result = bottomExposure * IsOpen(neighborMap, normalX, normalZ);
        result = ApplyCorner(
            result,
            bottomExposure,
            EdgeWeight(horizontalPosition, edgeWidth),
            IsOpen(neighborMap, normalX + tangentDirectionX, normalZ + tangentDirectionZ)
        );

        return ApplyCorner(
            result,
            bottomExposure,
            EdgeWeight(16f - horizontalPosition, edgeWidth),
            IsOpen(neighborMap, normalX - tangentDirectionX, normalZ - tangentDirectionZ)
        );
    }

    /// <summary>
    /// A column counts as open (1) only when neither layer 0 nor layer 1 at that offset is full.
    /// Returning a float lets callers multiply it by weights directly.
    /// </summary>
    private static float IsOpen(ulong neighborMap, int relativeX, int relativeZ)
    {
        return NeighborMap.IsFull(neighborMap, relativeX, 0, relativeZ)
            || NeighborMap.IsFull(neighborMap, relativeX, 1, relativeZ)
            ? 0f
            : 1f;
    }

    private static float EdgeWeight(float distance, float edgeWidth)
    {
        // Distance 0 gives 1, distance edgeWidth or more gives 0, and negative distances are
        // clamped to 0 and so give 1. With edgeWidth 4, a distance of 2 gives 0.5.
        return Math.Clamp(1f - Math.Max(0f, distance) / edgeWidth, 0f, 1f);
    }

    private static float ApplyCorner(
        float edgeExposure,
        float edgeWeight0,
        float edgeWeight1,
        float cornerOpen
    )
    {
        // Linear blend toward the corner's openness. With edgeExposure 0.5, weights 0.8 and 0.4,
        // and cornerOpen 1, the result is 0.5 + 0.4 * 0.5 = 0.7.
        var cornerWeight = MathF.Min(edgeWeight0, edgeWeight1);
        return edgeExposure + cornerWeight * (cornerOpen - edgeExposure);
    }
}
