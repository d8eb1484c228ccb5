/*
 * Answers two per-pixel queries for a sprite image from a 64-bit neighbour mask: an ambient
 * occlusion factor and a top-edge exposure. Each pixel holds an AoPixel that points at three
 * consecutive AoVertexRule entries and carries barycentric weights for them. The public overloads
 * check x and y and turn them into a row-major index. The private overloads then read the pixel
 * and return a fixed value for empty pixels. For other pixels they blend the three rules. Exposure
 * rebuilds the pixel's position on its face and measures distances to face edges on a 0..16 scale,
 * as in 16 - x.
 */
namespace Peltafen.Core.Isometric;

public sealed partial class AmbientOcclusionMap
{
    public AmbientOcclusionMap(int width, int height, ReadOnlyMemory<AoPixel> aoPixels,
        ReadOnlyMemory<AoVertexRule> aoVertexRules)
    {
        if (width < 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 0)
            throw new ArgumentOutOfRangeException(nameof(height));
        // checked makes an overflowing width * height throw OverflowException instead of wrapping.
        // A zero width or height is accepted, and then only an empty pixel array passes.
        if (aoPixels.Length != checked(width * height))
            throw new ArgumentException(
                "The AO pixel array must contain exactly one element per image pixel.",
                nameof(aoPixels));

        Width = width;
        Height = height;
        AoPixels = aoPixels;
        // The rule array is stored unchecked, so each non-empty pixel's VertexRuleIndex must leave
        // room for three rules or the later Slice throws.
        AoVertexRules = aoVertexRules;
    }

    public int Width { get; }
    public int Height { get; }
    public ReadOnlyMemory<AoPixel> AoPixels { get; }
    public ReadOnlyMemory<AoVertexRule> AoVertexRules { get; }

    public float GetAmbientOcclusion(int x, int y, ulong neighborMap)
    {
        // Casting to uint turns a negative x into a huge value, so one comparison rejects both x <
        // 0 and x >= Width.
        if ((uint)x >= (uint)Width)
            throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));

        // Row-major index: with Width 4, the pixel x = 1, y = 2 maps to 2 * 4 + 1 = 9.
        return GetAmbientOcclusion(y * Width + x, neighborMap);
    }

    /// <summary>
    /// The width parameter is the falloff distance handed to EdgeWeight, not the map's Width
    /// property.
    /// </summary>
    public float GetTopEdgeExposure(int x, int y, ulong neighborMap, float width)
    {
        if ((uint)x >= (uint)Width)
            throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));

        return GetTopEdgeExposure(y * Width + x, neighborMap, width);
    }

    // An AO pixel weighs the three vertex rules of its triangle, from VertexRuleIndex on.
    private float GetAmbientOcclusion(int index, ulong neighborMap)
    {
        var pixel = AoPixels.Span[index];
        // An empty pixel has no geometry, so it gets the factor 1, meaning no darkening.
        if (pixel.IsEmpty)
            return 1;

        var rules = AoVertexRules.Span.Slice(pixel.VertexRuleIndex, 3);
        // Weight2 is 1 - Weight0 - Weight1, so the three weights sum to 1 and the result
        // interpolates the per-vertex factors across the triangle.
        return pixel.Weight0 * rules[0].GetAmbientOcclusion(neighborMap) +
               pixel.Weight1 * rules[1].GetAmbientOcclusion(neighborMap) +
               pixel.Weight2 * rules[2].GetAmbientOcclusion(neighborMap);
    }

    private float GetTopEdgeExposure(int index, ulong neighborMap, float width)
    {
        var pixel = AoPixels.Span[index];
        // Empty pixels get no edge light.
        if (pixel.IsEmpty)
            return 0;

        var rules = AoVertexRules.Span.Slice(pixel.VertexRuleIndex, 3);
        // Interpolates the pixel's 3D position from the three vertex positions with the same
        // weights used for occlusion.
        var x = pixel.Weight0 * rules[0].VertexX + pixel.Weight1 * rules[1].VertexX + pixel.Weight2 * rules[2].VertexX;
        var y = pixel.Weight0 * rules[0].VertexY + pixel.Weight1 * rules[1].VertexY + pixel.Weight2 * rules[2].VertexY;
        var z = pixel.Weight0 * rules[0].VertexZ + pixel.Weight1 * rules[1].VertexZ + pixel.Weight2 * rules[2].VertexZ;
        // Only the first rule's Direction picks the face. Up uses x and z as face coordinates.
        // North and South use x across and y vertically, with the normal along z. West and East
        // use z across. Down and any other value give 0.
        return rules[0].Direction switch
        {
            Direction.Up => GetTopFaceExposure(x, z, neighborMap, width),
            Direction.North => GetSideFaceExposure(x, y, 0, -1, neighborMap, width),
            Direction.South => GetSideFaceExposure(x, y, 0, 1, neighborMap, width),
            Direction.West => GetSideFaceExposure(z, y, -1, 0, neighborMap, width),
            Direction.East => GetSideFaceExposure(z, y, 1, 0, neighborMap, width),
            _ => 0,
        };
    }

    /// <summary>
    /// Takes the brightest of eight neighbour checks and starts from 0. An edge neighbour counts by
    /// the pixel's distance to that edge, with the west edge at x and the east edge at 16 - x. A
    /// corner neighbour uses the smaller of its two edge weights, so it only lights pixels near
    /// both edges. Example with width 8, x = 2 and the west neighbour open: 1 - 2/8 = 0.75.
    /// </summary>
    private static float GetTopFaceExposure(float x, float z, ulong opening, float width)
    {
        return Math.Max(
            Math.Max(
                Math.Max(
                    Math.Max(
                        Math.Max(
                            Math.Max(
                                Math.Max(
                                    Math.Max(
                                        0,
                                        EdgeWeight(x, width) * IsOpen(opening, -1, 0)),
                                    EdgeWeight(16 - x, width) * IsOpen(opening, 1, 0)),
                                EdgeWeight(z, width) * IsOpen(opening, 0, -1)),
                            EdgeWeight(16 - z, width) * IsOpen(opening, 0, 1)),
                        Math.Min(EdgeWeight(x, width), EdgeWeight(z, width)) *
                        IsOpen(opening, -1, -1)),
                    Math.Min(EdgeWeight(16 - x, width), EdgeWeight(z, width)) *
                    IsOpen(opening, 1, -1)),
                Math.Min(EdgeWeight(x, width), EdgeWeight(16 - z, width)) * IsOpen(opening, -1, 1)),
            Math.Min(EdgeWeight(16 - x, width), EdgeWeight(16 - z, width)) * IsOpen(opening, 1, 1));
    }

    private static float GetSideFaceExposure(float horizontal, float z, int normalX, int normalZ, ulong opening,
        float width)
    {
        // The z parameter receives the vertical coordinate, so 16 - z is the distance below the
        // top edge. A pixel farther down than width returns 0 without looking at neighbours.
        var primary = EdgeWeight(16 - z, width);
        if (primary == 0)
            return 0;

        // Starts from the neighbour directly in front of the face, scaled by the top-edge weight.
        var exposure = primary * IsOpen(opening, normalX, normalZ);
        // Picks the axis across the face. For North (0, -1) the two side offsets are (-1, 0) and
        // (1, 0), so the diagonals checked are (-1, -1) and (1, -1).
        var signX = normalZ == 0 ? 0 : -1;
        var signZ = normalX == 0 ? 0 : -1;
        var otherSigns = new (int SignX, int SignZ, float Weight)[]
        {
            (signX, signZ, EdgeWeight(horizontal, width)),
            (-signX, -signZ, EdgeWeight(16 - horizontal, width))
        };
        // The two ends are applied in turn, and the second blend starts from the result of the
        // first. The first entry pairs the negative side with distance horizontal, and the second
        // pairs the positive side with 16 - horizontal.
        for (var i = 0; i < otherSigns.Length; i++)
            exposure = ApplyCorner(exposure, primary, otherSigns[i].Weight,
                IsOpen(opening, normalX + otherSigns[i].SignX, normalZ + otherSigns[i].SignZ));

        return exposure;
    }

    private static float IsOpen(ulong opening, int x, int z)
    {
        // A neighbour column counts as blocked if either the level at y 0 or the level above at y
        // 1 is full. The result is a float so it can scale a weight directly.
        return NeighborMap.IsFull(opening, x, 0, z) || NeighborMap.IsFull(opening, x, 1, z)
            ? 0
            : 1;
    }

    private static float EdgeWeight(float distance, float width)
    {
        // Linear falloff: 1 at distance 0 or less, down to 0 at distance width or more. With width
        // 8, a distance of 2 gives 0.75 and a distance of 10 clamps to 0.
        return Math.Clamp(1 - Math.Max(0, distance) / width, 0, 1);
    }

    private static float ApplyCorner(float primary, float primaryEdge, float secondaryEdge, float secondaryOpen)
    {
        // The corner only takes effect where the pixel is near both the top edge and that side
        // edge.
        var cornerOpen = Math.Min(primaryEdge, secondaryEdge);
        // Moves the value toward the diagonal's open state by cornerOpen. Example: value 0.75,
        // cornerOpen 0.5, diagonal blocked gives 0.75 + 0.5 * (0 - 0.75) = 0.375. With cornerOpen
        // 1 the result equals secondaryOpen.
        return primary + cornerOpen * (secondaryOpen - primary);
    }
}
