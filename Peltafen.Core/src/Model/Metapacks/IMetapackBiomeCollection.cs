/*
 * Entity grouping a list of biomes read from one file.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Metapacks;

[IdmEntity]
public interface IMetapackBiomeCollection
{
    IList<IMetapackBiome> Biomes { get; set; }
}
