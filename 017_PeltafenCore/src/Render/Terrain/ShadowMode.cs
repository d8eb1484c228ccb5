namespace Peltafen.Core.Render.Terrain;

public enum ShadowMode
{
    Heightmap,
    Blockmap,
    BlockmapWithOpacity,
    BlockmapWithBlockstate
}
