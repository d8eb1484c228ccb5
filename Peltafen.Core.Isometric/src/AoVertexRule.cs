/*
 * One triangle vertex of a face: its Direction, its position, and three neighbour offsets whose
 * fullness in the neighbour mask darkens the vertex.
 */
namespace Peltafen.Core.Isometric;

public readonly struct AoVertexRule(Direction direction, float vertexX, float vertexY, float vertexZ,
    int neighbor0X, int neighbor0Y, int neighbor0Z, int neighbor1X, int neighbor1Y, int neighbor1Z, int neighbor2X,
    int neighbor2Y, int neighbor2Z)
{
    /// <summary>
    /// Each full neighbour removes a third, so zero to three full neighbours give about 1, 2/3, 1/3
    /// or 0.
    /// </summary>
    private static readonly float OneThird = 1f / 3f;
    public Direction Direction { get; } = direction;

    public float VertexX { get; } = vertexX;
    public float VertexY { get; } = vertexY;
    public float VertexZ { get; } = vertexZ;

    /// <summary>
    /// checked throws OverflowException for offsets outside -128..127. NeighborMap only gives each
    /// offset from -1 to 2 its own bit.
    /// </summary>
    public sbyte Neighbor0X { get; } = checked((sbyte)neighbor0X);
    public sbyte Neighbor0Y { get; } = checked((sbyte)neighbor0Y);
    public sbyte Neighbor0Z { get; } = checked((sbyte)neighbor0Z);

    public sbyte Neighbor1X { get; } = checked((sbyte)neighbor1X);
    public sbyte Neighbor1Y { get; } = checked((sbyte)neighbor1Y);
    public sbyte Neighbor1Z { get; } = checked((sbyte)neighbor1Z);
    public sbyte Neighbor2X { get; } = checked((sbyte)neighbor2X);
    public sbyte Neighbor2Y { get; } = checked((sbyte)neighbor2Y);
    public sbyte Neighbor2Z { get; } = checked((sbyte)neighbor2Z);

    public float GetAmbientOcclusion(ulong neighborMap)
    {
        // Example: if neighbours 0 and 2 are full, 1 - 1/3 - 1/3 leaves about 1/3.
        var ao = 1f;
        if (NeighborMap.IsFull(neighborMap, Neighbor0X, Neighbor0Y, Neighbor0Z))
            ao -= OneThird;
        if (NeighborMap.IsFull(neighborMap, Neighbor1X, Neighbor1Y, Neighbor1Z))
            ao -= OneThird;
        if (NeighborMap.IsFull(neighborMap, Neighbor2X, Neighbor2Y, Neighbor2Z)) ao -= OneThird;

        return ao;
    }
}
