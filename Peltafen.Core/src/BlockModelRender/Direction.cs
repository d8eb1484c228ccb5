/*
 * Names the six face directions and the three coordinate axes.
 */
namespace Peltafen.Core.BlockModelRender;

public enum Direction
{
    North,
    South,
    West,
    East,
    Up,
    Down
}

public enum Axis
{
    X,
    Y,
    Z
}
