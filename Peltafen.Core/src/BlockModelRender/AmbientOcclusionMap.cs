/*
 * Holds per-pixel ambient occlusion data: one AoPixel per image pixel in row-major order, plus a
 * shared list of vertex rules. Each pixel points at a rule by index and carries three weights, the
 * third derived so that all three sum to 1.
 */
using System.Numerics;

namespace Peltafen.Core.BlockModelRender;

public readonly struct AoPixel(
    int vertexRuleIndex,
    float weight0,
    float weight1)
{
    /// <summary>
    /// The index -1 marks a pixel with no rule, which IsEmpty detects.
    /// </summary>
    public static readonly AoPixel Empty = new(-1, 0f, 0f);

    public int VertexRuleIndex { get; } = vertexRuleIndex;
    public float Weight0 { get; } = weight0;
    public float Weight1 { get; } = weight1;
    public float Weight2 => 1f - Weight0 - Weight1;
    public bool IsEmpty => VertexRuleIndex < 0;
}

public sealed partial class AmbientOcclusionMap
{
    public AmbientOcclusionMap(
        int width,
        int height,
        ReadOnlyMemory<AoPixel> aoPixels,
        ReadOnlyMemory<AoVertexRule> aoVertexRules
    )
    {
        if (width < 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        if (height < 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        // checked throws OverflowException if width * height overflows. A zero width or height
        // requires an empty pixel array. The rule list is not validated here.
        if (aoPixels.Length != checked(width * height))
            throw new ArgumentException(
                $"The AO pixel array must contain exactly one element per image pixel.",
                nameof(aoPixels)
            );

        Width = width;
        Height = height;
        AoPixels = aoPixels;
        AoVertexRules = aoVertexRules;
    }

    public int Width { get; }
    public int Height { get; }
    public ReadOnlyMemory<AoPixel> AoPixels { get; }
    public ReadOnlyMemory<AoVertexRule> AoVertexRules { get; }
}
