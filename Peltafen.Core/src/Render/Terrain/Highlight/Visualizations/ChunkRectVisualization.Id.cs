/*
 * Holds the constant string id of the chunk rectangle visualization.
 */
namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

public static class ChunkRectVisualization
{
    public const string Id = "ChunkRect";
}
