/*
 * Two manifest module kinds, resources or data, numbered from zero in declaration order.
 */
namespace Peltafen.Core.Textures.BedrockResourcePacks;

public enum ManifestModuleType
{
    Resources,
    Data
}
