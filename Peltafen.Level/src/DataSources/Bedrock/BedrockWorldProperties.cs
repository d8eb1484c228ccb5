/*
 * Exposes Bedrock world settings by looking up named tags in a level.dat NBT compound each time a
 * property is read, with nothing cached. An optional local player compound is wrapped as player
 * properties and flagged as local. Version strings come from list tags of integers joined with
 * dots. The world border properties have no source here and always return null.
 */
using System.Globalization;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Java;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockWorldProperties : IBedrockWorldProperties
{
    public BedrockWorldProperties(CompoundTag nbt, CompoundTag? localPlayerNbt)
    {
        Nbt = nbt;
        if (localPlayerNbt != null)
        {
            // Player properties are built only when a local player compound is given; otherwise
            // PlayerProperties stays null.
            PlayerProperties = new BedrockWorldPlayerProperties(localPlayerNbt) { IsLocal = true };
        }
    }

    public CompoundTag Nbt { get; }

    public IWorldPlayerProperties? PlayerProperties { get; }

    public string? LevelName => Nbt.Find("LevelName")?.GetAsString();

    public long? RandomSeed => Nbt.Find("RandomSeed")?.GetAsLong();

    /// <summary>
    /// Both SpawnX and SpawnZ must be present, or the result is null. The Y coordinate is not read.
    /// </summary>
    public BlockPoint? SpawnPosition =>
        Nbt.Find("SpawnX")?.GetAsInt() is { } x && Nbt.Find("SpawnZ")?.GetAsInt() is { } z
            ? new BlockPoint(x, z)
            : null;

    /// <summary>
    /// The stored value is taken as Unix seconds and converted to the machine's local time zone.
    /// </summary>
    public DateTime? LastPlayed => Nbt.Find("LastPlayed")?.GetAsLong() is { } seconds
        ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime
        : null;

    public int? GameType => Nbt.Find("GameType")?.GetAsInt();

    /// <summary>
    /// The numeric difficulty is formatted with the invariant culture, so the result is digits such
    /// as "2", not a name.
    /// </summary>
    public string? Difficulty => Nbt.Find("Difficulty")?.GetAsInt().ToString(CultureInfo.InvariantCulture);

    public string? DisplayVersion => LastOpenedWithVersion;

    public BlockRect? WorldBorderBlockRect => null;

    public double? BorderSize => null;

    public double? BorderCenterX => null;

    public double? BorderCenterZ => null;

    public string? LastOpenedWithVersion => JoinVersion("lastOpenedWithVersion");

    public string? MinimumCompatibleClientVersion => JoinVersion("MinimumCompatibleClientVersion");

    public string? InventoryVersion => Nbt.Find("InventoryVersion")?.GetAsString();

    public int? StorageVersion => Nbt.Find("StorageVersion")?.GetAsInt();

    public int? Platform => Nbt.Find("Platform")?.GetAsInt();

    public int? NetworkVersion => Nbt.Find("NetworkVersion")?.GetAsInt();

    public int[] MinimumCompatibleClientVersionArray => GetVersion("MinimumCompatibleClientVersion");

    private string? JoinVersion(string name)
    {
        var version = GetVersion(name);
        // A missing list gives an empty array, which becomes null rather than an empty string. For
        // example, the list [1, 20, 10] gives "1.20.10".
        return version.Length == 0 ? null : string.Join('.', version);
    }

    private int[] GetVersion(string name)
    {
        // A missing list returns an empty array, so MinimumCompatibleClientVersionArray is never
        // null. Each element is converted with GetAsInt.
        var list = Nbt.Find<ListTag>(name);
        if (list == null)
        {
            return [];
        }

        var result = new int[list.Count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = list[i].GetAsInt();
        }

        return result;
    }
}
