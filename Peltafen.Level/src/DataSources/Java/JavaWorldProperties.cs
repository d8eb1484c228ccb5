/*
 * Exposes Java-edition world metadata by reading fixed paths out of a level NBT compound, with an
 * optional separate world-generation compound used only as a last fallback for the seed. Each
 * property walks the tree again on every access and returns null when its tag is missing. Several
 * properties try an older and a newer tag layout in a fixed order. The constructor wraps an
 * embedded player tag when one exists, and a static helper turns border center and size values
 * into a block rectangle, substituting defaults for missing values.
 */
using System;
using System.Globalization;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorldProperties : IJavaWorldProperties
{
    public JavaWorldProperties(CompoundTag nbt, CompoundTag worldGenSettingsNbt)
    {
        Nbt = nbt;
        WorldGenSettingsNbt = worldGenSettingsNbt;

        // When Data/Player is absent, PlayerProperties stays null; when present, the wrapper is
        // created once here and flagged as local.
        var playerTag = Nbt.Find<CompoundTag>("Data/Player");
        if (playerTag != null)
        {
            PlayerProperties = new JavaWorldPlayerProperties(playerTag)
            {
                IsLocal = true
            };
        }
    }

    public CompoundTag? WorldGenSettingsNbt { get; set; }
    public CompoundTag Nbt { get; }

    public string? GeneratorName =>
        Nbt.Find("Data/generatorName")?.GetAsString();

    public int? DataVersion =>
        Nbt.Find("Data/DataVersion")?.GetAsInt();

    public int? Version =>
        Nbt.Find("Data/version")?.GetAsInt();

    public string? VersionName =>
        Nbt.Find("Data/Version/Name")?.GetAsString();

    public int? VersionId => 
        Nbt.Find("Data/Version/Id")?.GetAsInt();

    public string? VersionSeries =>
        Nbt.Find("Data/Version/Series")?.GetAsString();

    public int? VersionSnapshot =>
        Nbt.Find("Data/Version/Snapshot")?.GetAsInt();

    public int? GameType =>  
        Nbt.Find("Data/GameType")?.GetAsInt();

    /// <summary>
    /// An integer difficulty tag wins and is formatted with the invariant culture, so 2 becomes
    /// "2"; only when it is missing is the string under difficulty_settings used.
    /// </summary>
    public string? Difficulty =>
        Nbt.Find("Data/Difficulty")?.GetAsInt().ToString(CultureInfo.InvariantCulture) ??
        Nbt.Find("Data/difficulty_settings/difficulty")?.GetAsString();


    public string? DisplayVersion => VersionName;

    public BlockRect? WorldBorderBlockRect => GetWorldBorder(BorderCenterX, BorderCenterZ, BorderSize);

    public double? BorderSize =>
        Nbt.Find("Data/BorderSize")?.GetAsDouble();

    public double? BorderCenterX =>
        Nbt.Find("Data/BorderCenterX")?.GetAsDouble();

    public double? BorderCenterZ =>
        Nbt.Find("Data/BorderCenterZ")?.GetAsDouble();

    /// <summary>
    /// Missing values default to center 0,0 and a fixed size; the rectangle starts at center minus
    /// half the size, so x=100, z=-50, s=20 gives origin 90,-60 with width and height 20, and the
    /// int casts truncate toward zero.
    /// </summary>
    public static BlockRect? GetWorldBorder(double? x, double? z, double? s)
    {
        s = s ?? 59999968.0;
        x = x ?? 0;
        z = z ?? 0;

        return new BlockRect(
            (int)(x - s / 2),
            (int)(z - s / 2),
            (int)s,
            (int)s
        );
    }

    public string? LevelName =>
        Nbt.Find("Data/LevelName")?.GetAsString();

    /// <summary>
    /// Lookup order is the seed inside Data/WorldGenSettings, then Data/RandomSeed, then data/seed
    /// in the separate world-generation compound; the first one found is returned.
    /// </summary>
    public long? RandomSeed =>
        Nbt.Find("Data/WorldGenSettings/seed")?.GetAsLong() ??
        Nbt.Find("Data/RandomSeed")?.GetAsLong() ??
        WorldGenSettingsNbt?.Find("data/seed")?.GetAsLong();

    public BlockPoint? SpawnPosition
    {
        get
        {
            var spawnX = Nbt.Find("Data/SpawnX")?.GetAsInt();
            var spawnZ = Nbt.Find("Data/SpawnZ")?.GetAsInt();

            // Both coordinates must be present; a lone SpawnX or SpawnZ falls through to the
            // nested spawn layout.
            if (spawnX != null && spawnZ != null)
                return new BlockPoint(spawnX.Value, spawnZ.Value);

            var posTag = Nbt.Find("Data/spawn/pos");
            int[]? pos = null;
            if (posTag != null)
                pos = posTag.GetAsIntArray();

            var dimensionTag = Nbt.Find("Data/spawn/dimension");
            string? dimension = null;
            if (dimensionTag != null)
                dimension = dimensionTag.GetAsString();

            // Only an overworld spawn with a three-element position is accepted, and elements 0
            // and 2 become the point; any other dimension yields null.
            if (dimension == "minecraft:overworld" && pos != null && pos.Length == 3)
                return new BlockPoint(pos[0], pos[2]);

            return null;
        }
    }

    public DateTime? LastPlayed
    {
        get
        {
            var lastPlayed = Nbt.Find("Data/LastPlayed")?.GetAsLong();

            if (lastPlayed == null)
                return null;

            // The tag holds Unix milliseconds, and the result is converted to the machine's local
            // time.
            return DateTimeOffset.FromUnixTimeMilliseconds(lastPlayed.Value).LocalDateTime;
        }
    }

    public IWorldPlayerProperties? PlayerProperties { get; }
}
