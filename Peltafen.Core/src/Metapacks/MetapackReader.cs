/*
 * Loads a metapack from JSON files in one folder. ReadFromFolder creates an IMetapack through the
 * factory. It then fills the biome collections and biome-number mappings with one entry each, read
 * from two fixed file names under the given path. Each reader reads the whole file, deserializes
 * it, creates an entity through the same factory and copies the data in.
 */
using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using Newtonsoft.Json;
using Peltafen.Core.Model.Metapacks;

namespace Peltafen.Core.Metapacks;

public class MetapackReader
{
    public MetapackReader(IFactory factory)
    {
        Factory = factory;
    }

    public IFactory Factory { get; }

    /// <summary>
    /// JSON object keys become integer biome numbers; a null deserialization result leaves
    /// BiomeIdByNumber as the created entity holds it.
    /// </summary>
    IMetapackBiomeNumberMapping ReadBiomeNumberMappingsFromFile(string fileName)
    {
        var json = File.ReadAllText(fileName);
        var biomeNumberMapping = Factory.DeserializeFromJson<IDictionary<int, string>>(json);
        var meta = Factory.Create<IMetapackBiomeNumberMapping>();

        if (biomeNumberMapping != null)
            meta.BiomeIdByNumber = biomeNumberMapping;

        return meta;
    }
    IMetapackBiomeCollection ReadBiomesFromFile(string fileName)
    {
        var json = File.ReadAllText(fileName);
        var biomes = Factory.DeserializeFromJson<IList<IMetapackBiome>>(json);
        var meta = Factory.Create<IMetapackBiomeCollection>();

        if (biomes != null)
            meta.Biomes = biomes;

        return meta;
    }

    public IMetapack ReadFromFolder(string path)
    {
        var result = Factory.Create<IMetapack>();
        result.BiomeCollections = new List<IMetapackBiomeCollection>
        {
            ReadBiomesFromFile(Path.Combine(path, "java.minecraft.biomes.json")),
        };
        result.BiomeNumberMappings = new List<IMetapackBiomeNumberMapping>
        {
            ReadBiomeNumberMappingsFromFile(Path.Combine(path, "java.minecraft.biomenumbers.json")),
        };

        return result;
    }

    /// <summary>
    /// Turns each JSON property into one IMetapackTag, with the property name as Target and its
    /// string array as Tags.
    /// </summary>
    IMetapackTagCollection ReadTagsFromBlockTagsFile(string fileName)
    {
        var json = File.ReadAllText(fileName);
        var tagData = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(json);
        var tags = Factory.Create<IMetapackTagCollection>();
        tags.Tags = tagData.Select(i =>
        {
            var tag = Factory.Create<IMetapackTag>();
            tag.Target = i.Key;
            tag.Tags = i.Value;
            return tag;
        }).ToList();

        return tags;
    }
}
