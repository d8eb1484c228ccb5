/*
 * Names the five viewpoints: top and four horizontal directions.
 */
namespace Peltafen.Core.BlockModelRender;

public enum Viewpoint
{
    Top,
    North,
    South,
    East,
    West
}
