/*
 * Opens a Hytale save folder as an IWorld. OpenAsync constructs the instance, then reads the
 * enabled mods from config.json and the warps from universe/warps.json before returning it.
 * Dimension ids are the folder names under universe/worlds. GetDimensionAsync picks a
 * database-backed reader when the dimension has a db folder, and the chunk-folder reader
 * otherwise. Players are the JSON files under universe/players.
 */
using Serilog;
using System.Text.Json;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Hytale;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Hytale.RocksDbStorage;
using Peltafen.Level.Registry;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Hytale;

public class HytaleWorld : IWorld, IAsyncDisposable
{
	protected readonly ILogger Logger;

	public string DefaultNamespace { get; } = "";
	public WorldType Type { get; } = WorldType.Hytale;
	public WorldMetrics WorldMetrics { get; } = new HytaleWorldMetrics();

	public IReadOnlyList<HytaleWarp> Warps { get; private set; }
	public IReadOnlyList<string> EnabledMods { get; private set; }
	public IWorldProperties Properties { get; }
	public RootTag LevelDatNbt { get; }

    /// <summary>
    /// The constructor is private so callers go through OpenAsync, which fills EnabledMods and
    /// Warps before the world is handed out.
    /// </summary>
    private HytaleWorld(string path, ILogger logger)
	{
		RootPath = path;
		Logger = logger.ForContext("SourceContext", nameof(HytaleWorld));
		Properties = new HytaleWorldProperties();
		Registry = new WorldRegistry(this, Logger);
	}

	public string RootPath { get; }
	public IWorldRegistry Registry { get; }

	public static async Task<HytaleWorld> OpenAsync(string path, ILogger logger, CancellationToken cancellationToken)
	{
		var world = new HytaleWorld(path, logger);
		await world.InitializeAsync(cancellationToken).ConfigureAwait(false);

		return world;
	}

	/// <summary>
	/// Only the registry is disposed. Nothing is awaited, so this completes synchronously.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		Registry.Dispose();
	}

	public IEnumerable<string> EnumDimensionIds()
	{
		foreach (var id in HytaleGameFolder.EnumDimensionIds(RootPath))
			yield return id;
	}

	/// <summary>
	/// A missing players folder gives an empty list rather than an error. Each id is a file name
	/// without .json, matching what GetPlayer expects.
	/// </summary>
	public async Task<IReadOnlyCollection<string>> EnumPlayerIdsAsync()
	{
		var playerPath = Path.Combine(RootPath, "universe", "players");
		var result = new List<string>();
		if (Directory.Exists(playerPath))
		{
			foreach (var file in Directory.EnumerateFiles(playerPath, "*.json"))
				result.Add(Path.GetFileNameWithoutExtension(file));
		}

		return result;
	}

	public async Task<IWorldDimension> GetDimensionAsync(
		string dimensionId,
		CancellationToken ctsToken,
		IProgressHandler progressHandler = null)
	{
		// For dimension "default", the paths are RootPath/universe/worlds/default/chunks and
		// .../default/db. When the db folder exists it wins, even if chunks exists too.
		var path = Path.Combine([RootPath, "universe", "worlds", dimensionId, "chunks"]);
		var dbPath = Path.Combine([RootPath, "universe", "worlds", dimensionId, "db"]);

		if (Directory.Exists(dbPath))
		{
			return await HytaleWorldDbDimension
				.CreateAsync(this, dbPath, dimensionId, Registry, Logger, progressHandler, ctsToken)
				.ConfigureAwait(false);
		}
		else
		{
			return await HytaleWorldDimension.CreateAsync(this, path, dimensionId, Registry, progressHandler, ctsToken)
				.ConfigureAwait(false);
		}
	}

	public async Task<IPlayer> GetPlayer(string id)
	{
		var playerJson = Path.Combine(RootPath, "universe", "players", id + ".json");
		// An unknown id returns null instead of throwing.
		if (!File.Exists(playerJson))
			return null;

		var json = JsonDocument.Parse(await File.ReadAllTextAsync(playerJson).ConfigureAwait(false)).RootElement;
		// Each lookup may come back empty, leaving its value null. Location is set only when all
		// three coordinates are present: with X and Y found but Z missing, Location stays null.
		var x = json.SelectToken("Components.Transform.Position.X")?.GetDouble();
		var y = json.SelectToken("Components.Transform.Position.Y")?.GetDouble();
		var z = json.SelectToken("Components.Transform.Position.Z")?.GetDouble();

		var player = new Player(id)
		{
			Dimension = json.SelectToken("Components.Player.PlayerData.World")?.GetString(),
			Location = x != null && y != null && z != null ? new WorldPoint3D(x.Value, y.Value, z.Value) : null,
			Name = json.SelectToken("Components.Nameplate.Text")?.GetString()
		};

		return player;
	}

	public async Task<RootTag> GetPlayerNbt(string playerId)
	{
		// Hytale players have no NBT here, so this always returns null.
		return null;
	}

	private async Task<IReadOnlyList<string>> GetEnabledModsAsync(CancellationToken cancellationToken)
	{
		var list = new List<string>();

		// A missing config.json makes the read throw, so OpenAsync fails.
		var json = JsonDocument
			.Parse(await File.ReadAllTextAsync(Path.Combine(RootPath, "config.json"), cancellationToken)
				.ConfigureAwait(false))
			.RootElement;
		// For {"Mods":{"A":{"Enabled":true},"B":{"Enabled":false},"C":{}}}, only "A" is listed.
		// Entries without Enabled are skipped, and a non-boolean Enabled makes GetBoolean throw.
		if (json.TryGetProperty("Mods", out var mods))
		{
			foreach (var mod in mods.EnumerateObject())
			{
				if (mod.Value.TryGetProperty("Enabled", out var enabled))
				{
					if (enabled.GetBoolean())
						list.Add(mod.Name);
				}
			}
		}

		return list;
	}

	private async Task<IReadOnlyList<HytaleWarp>> GetWarpsAsync(CancellationToken cancellationToken)
	{
		// Warps are optional. A missing file, a missing "Warps" property, or any parse error
		// leaves Warps null rather than empty, so readers must check for null.
		try
		{
			var filename = Path.Combine(RootPath, "universe", "warps.json");
			if (!File.Exists(filename))
				return null;

			var json = JsonDocument
				.Parse(await File.ReadAllTextAsync(filename, cancellationToken).ConfigureAwait(false)).RootElement;
			if (!json.TryGetProperty("Warps", out var warpsJson))
				return null;

			// Default serializer options match property names case-sensitively, so the JSON keys
			// must equal HytaleWarp's property names.
			return warpsJson.Deserialize<IReadOnlyList<HytaleWarp>>();
		}
		catch (Exception ex)
		{
			Logger.Error(ex, "Error loading warps");
			return null;
		}
	}

	private async Task InitializeAsync(CancellationToken cancellationToken)
	{
		// Mods are read first, and their errors propagate out of OpenAsync. Warp errors are logged
		// and swallowed.
		EnabledMods = await GetEnabledModsAsync(cancellationToken).ConfigureAwait(false);
		Warps = await GetWarpsAsync(cancellationToken).ConfigureAwait(false);
	}
}
