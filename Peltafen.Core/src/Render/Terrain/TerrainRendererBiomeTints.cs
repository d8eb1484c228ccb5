/*
 * Holds optional foliage, grass and water tint colours; null means no tint is set.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Render.Terrain
{
    public class TerrainRendererBiomeTints
    {
        public Rgba32? Foliage { get; set; } = null;
        public Rgba32? Grass { get; set; } = null;
        public Rgba32? Water { get; set; } = null;
    }
}
