/*
 * One image pixel's occlusion entry: an index to the first of three vertex rules plus two weights,
 * with the third weight derived so all three sum to 1.
 */
namespace Peltafen.Core.Isometric;

public readonly struct AoPixel(int vertexRuleIndex, float weight0, float weight1)
{
    /// <summary>
    /// A negative index marks a pixel with no geometry; IsEmpty tests for it.
    /// </summary>
    public static readonly AoPixel Empty = new(-1, 0, 0);

    public int VertexRuleIndex { get; } = vertexRuleIndex;
    public float Weight0 { get; } = weight0;
    public float Weight1 { get; } = weight1;
    public float Weight2 => 1 - Weight0 - Weight1;
    public bool IsEmpty => VertexRuleIndex < 0;
}
