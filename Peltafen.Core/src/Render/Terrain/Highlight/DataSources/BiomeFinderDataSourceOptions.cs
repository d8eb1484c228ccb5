/*
 * Inclusive vertical band that BiomeFinderDataSource scans for matching biomes.
 */
namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class BiomeFinderDataSourceOptions
{
    public short MinY { get; set; }
    public short MaxY { get; set; }
}
