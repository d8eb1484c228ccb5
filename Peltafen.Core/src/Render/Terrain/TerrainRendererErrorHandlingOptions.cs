/*
 * Carries one flag for whether the terrain renderer handles exceptions.
 */
namespace Peltafen.Core.Render.Terrain
{
    public class TerrainRendererErrorHandlingOptions
    {
        public bool HandleExceptions { get; set; }
    }
}
