/*
 * Maps each world type to its world metrics and to its list of config postfixes. Both Minecraft
 * editions share the Minecraft metrics, and any type not listed throws
 * ArgumentOutOfRangeException.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peltafen.Level.DataSources;

public static class WorldTypeExtensions
{
    public static Peltafen.Geometry.WorldMetrics GetWorldMetrics(this WorldType worldType)
    {
        return worldType switch
        {
            WorldType.Java => Peltafen.Geometry.WorldMetrics.Minecraft,
            WorldType.Bedrock => Peltafen.Geometry.WorldMetrics.Minecraft,
            WorldType.Hytale => Peltafen.Geometry.WorldMetrics.Hytale,
            _ => throw new ArgumentOutOfRangeException(nameof(worldType), worldType, null),
        };
    }

    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    public static string[] GetConfigPostfixes(this WorldType worldType)
    {
        // The postfixes run from general to specific; for example, Java gives minecraft and then
        // java.
        return worldType switch
        {
            WorldType.Java => ["minecraft", "java"],
            WorldType.Bedrock => ["minecraft", "bedrock"],
            WorldType.Hytale => ["hytale"],
            _ => throw new ArgumentOutOfRangeException(nameof(worldType), worldType, null),
        };
    }
}
