/*
 * Block categories for slices, backed by int; Unknown is zero and so the default value.
 */
namespace Peltafen.Core.Tiles.Terrain.Slice;

public enum BlockType : int
{
    Unknown,
    Air,
    Solid,
    NonBlocking,
    Fluid
}
