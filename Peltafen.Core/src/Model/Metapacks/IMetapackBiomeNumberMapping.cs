/*
 * Entity mapping integer biome numbers to biome identifier strings.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Metapacks;

[IdmEntity]
public interface IMetapackBiomeNumberMapping
{
    IDictionary<int, string> BiomeIdByNumber { get; set; }
}
