/*
 * Biome data layouts across Java, Bedrock and Hytale sources, with Empty as zero.
 */
namespace Peltafen.Level.DataSources.Java.Flattened;

public enum BiomeLayout
{
    Empty = 0,
    FlatZxLegacy = 1,
    FlatZx = 2,
    JavaYzx = 3,
    JavaSectionPalette = 4,
    BedrockSectionPalette = 5,
    Hytale = 6,
}
