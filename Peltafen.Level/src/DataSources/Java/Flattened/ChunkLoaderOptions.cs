/*
 * Flags that choose whether chunk loading reads biomes and block light. Default turns both on.
 */
namespace Peltafen.Level.DataSources.Java.Flattened;

public class ChunkLoaderOptions
{
    public bool LoadBiomes { get; set; }
    public bool LoadBlockLight { get; set; }

    public static ChunkLoaderOptions Default = new ChunkLoaderOptions
    {
        LoadBiomes = true,
        LoadBlockLight = true
    };
}
