namespace Peltafen.Core.Render.Terrain;

/// <summary>
/// Selects the kind of shadow map used by TerrainRendererOptions.ShadowMode.
/// </summary>
public enum ShadowMode
{
    Heightmap,
    Blockmap,
    BlockmapWithOpacity,
    BlockmapWithBlockstate,
    // the isometric renderers' shadow maps: block states, for the block models' own shadows
    PowerMapBased,
    Global
}
