using System.Numerics;
using System.Runtime.CompilerServices;

namespace Peltafen.Core.BlockModelRender;

public sealed partial class AmbientOcclusionMap
{
    public float GetAmbientOcclusion(int x, int y, ulong neighborMap)
    {
        if ((uint)x >= (uint)Width)
            throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));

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

    // An AO pixel weighs the three vertex rules of its triangle, from VertexRuleIndex on.
    private float GetAmbientOcclusion(int index, ulong neighborMap)
    {
        var pixel = AoPixels.Span[index];
        if (pixel.IsEmpty)
            return 1f;

        var rules = AoVertexRules.Span.Slice(pixel.VertexRuleIndex, 3);
        return pixel.Weight0 * rules[0].GetAmbientOcclusion(neighborMap) +
               pixel.Weight1 * rules[1].GetAmbientOcclusion(neighborMap) +
               pixel.Weight2 * rules[2].GetAmbientOcclusion(neighborMap);
    }

    private float GetTopEdgeExposure(int index, ulong neighborMap, float edgeWidth)
    {
        var pixel = AoPixels.Span[index];
        if (pixel.IsEmpty)
            return 0f;

        var rules = AoVertexRules.Span.Slice(pixel.VertexRuleIndex, 3);
        var x = pixel.Weight0 * rules[0].VertexX + pixel.Weight1 * rules[1].VertexX + pixel.Weight2 * rules[2].VertexX;
        var y = pixel.Weight0 * rules[0].VertexY + pixel.Weight1 * rules[1].VertexY + pixel.Weight2 * rules[2].VertexY;
        var z = pixel.Weight0 * rules[0].VertexZ + pixel.Weight1 * rules[1].VertexZ + pixel.Weight2 * rules[2].VertexZ;
        return rules[0].Direction switch
        {
            Direction.Up => GetTopFaceExposure(x, z, neighborMap, edgeWidth),
            Direction.North => GetSideFaceExposure(x, y, 0, -1, neighborMap, edgeWidth),
            Direction.South => GetSideFaceExposure(x, y, 0, 1, neighborMap, edgeWidth),
            Direction.West => GetSideFaceExposure(z, y, -1, 0, neighborMap, edgeWidth),
            Direction.East => GetSideFaceExposure(z, y, 1, 0, neighborMap, edgeWidth),
            _ => 0f,
        };
    }

    private static float GetTopFaceExposure(
        float modelX,
        float modelZ,
        ulong neighborMap,
        float edgeWidth
    )
    {
        var nx = EdgeWeight(modelX, edgeWidth);
        var px = EdgeWeight(16f - modelX, edgeWidth);
        var nz = EdgeWeight(modelZ, edgeWidth);
        var pz = EdgeWeight(16f - modelZ, edgeWidth);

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
        var bottomExposure = EdgeWeight(16f - modelY, edgeWidth);
        if (bottomExposure == 0f)
            return 0f;

        var tangentDirectionX = normalZ == 0 ? 0 : -1;
        var tangentDirectionZ = normalX == 0 ? 0 : -1;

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

    private static float IsOpen(ulong neighborMap, int relativeX, int relativeZ)
    {
        return NeighborMap.IsFull(neighborMap, relativeX, 0, relativeZ)
            || NeighborMap.IsFull(neighborMap, relativeX, 1, relativeZ)
            ? 0f
            : 1f;
    }

    private static float EdgeWeight(float distance, float edgeWidth)
    {
        return Math.Clamp(1f - Math.Max(0f, distance) / edgeWidth, 0f, 1f);
    }

    private static float ApplyCorner(
        float edgeExposure,
        float edgeWeight0,
        float edgeWeight1,
        float cornerOpen
    )
    {
        var cornerWeight = MathF.Min(edgeWeight0, edgeWeight1);
        return edgeExposure + cornerWeight * (cornerOpen - edgeExposure);
    }
}
