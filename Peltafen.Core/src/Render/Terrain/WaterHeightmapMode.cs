/*
 * Water heightmap modes; IRendererSettings holds the chosen one alongside separate water heightmap
 * and depthmap gradients.
 */
namespace Peltafen.Core.Render.Terrain;

public enum WaterHeightmapMode
{
    Same,
    Heightmap,
    Depthmap
}
