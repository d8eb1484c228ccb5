/*
 * Entity describing one biome by its identifier and display name.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Metapacks;

[IdmEntity]
public interface IMetapackBiome
{
    string DisplayName { get; set; }
    string Id { get; set; }
}
