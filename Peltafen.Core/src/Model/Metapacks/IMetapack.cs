/*
 * Root entity of a metapack, holding lists of tag collections, biome collections and biome-number
 * mappings.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Metapacks;

[IdmEntity]
public interface IMetapack
{
    IList<IMetapackTagCollection> TagCollections { get; set; }
    IList<IMetapackBiomeCollection> BiomeCollections { get; set; }
    IList<IMetapackBiomeNumberMapping> BiomeNumberMappings { get; set; }
}
