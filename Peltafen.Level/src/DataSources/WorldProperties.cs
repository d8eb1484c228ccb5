/*
 * Builds world properties for a world folder by detecting its type, reading level.dat and, when
 * present, the world generation settings file, then wrapping them in the Java or Bedrock
 * implementation.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Serilog;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Bedrock;
using Peltafen.Level.DataSources.Java;
using Peltafen.Level.Registry;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources;

public static class WorldProperties
{
    public static IWorldProperties Load(string path)
    {
        // The type is checked before any file is read, so an unrecognised folder fails without
        // touching level.dat.
        var worldType = World.GetWorldType(path)
            ?? throw new Exception("Unknown world type");

        var levelDataPath = Path.Combine(path, "level.dat");

        var rootTag = World.DeserializeLevelDat(levelDataPath)
            ?? throw new Exception($"Cannot load level.dat from \"{levelDataPath}\"");

        var worldGenSettingsPath = Path.Combine(path, "data", "minecraft", "world_gen_settings.dat");

        // This file is optional: when it is absent, worldGenSettings stays null instead of
        // throwing.
        var worldGenSettings = File.Exists(worldGenSettingsPath)
            ? World.DeserializeLevelDat(worldGenSettingsPath)
            : null;

        return worldType switch
        {
            WorldType.Java => new JavaWorldProperties(rootTag, worldGenSettings),
            WorldType.Bedrock => new BedrockWorldProperties(rootTag, null),
            _ => throw new ArgumentOutOfRangeException($"Unknown world type {worldType}"),
        };
    }
}
