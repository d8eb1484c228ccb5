/*
 * Three terrain coloring modes: by block, by heightmap or by biome.
 */
namespace Peltafen.Core.Render.Terrain;

public enum ColoringMode
{
    Block,
    Heightmap,
    Biome
}
