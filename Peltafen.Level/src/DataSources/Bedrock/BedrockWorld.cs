/*
 * Opens a Bedrock world folder and serves it through IWorld. OpenAsync builds the object and runs
 * InitializeAsync on the thread pool. That step reads level.dat, creates the registry, opens the
 * LevelDB store under "db", builds the world index, derives the properties and loads the required
 * pack lists from two JSON files. If initialization throws, the partly built world is disposed and
 * the exception is rethrown. After that, dimensions and players are served from the index and from
 * LevelDB entries, and each dimension object shares this world's LevelDb and Registry.
 */
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Peltafen.Allocation;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Registry;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using LevelDb = Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Minecraft.Nbt.Serializers;
using MemoryOwner = Peltafen.Level.DataSources.Java.ArrayPoolMemoryOwner<byte>;
using MemoryOwnerMemory = System.Buffers.IMemoryOwner<byte>;

namespace Peltafen.Level.DataSources.Bedrock;



public class BedrockWorld : IWorld
{
    /// <summary>
    /// Filled once during InitializeAsync and exposed only through the read-only list properties
    /// below.
    /// </summary>
    private readonly List<RequiredBehaviorPack> _requiredBehaviorPacks = [];
    private readonly List<RequiredResourcePack> _requiredResourcePacks = [];
    public string DefaultNamespace { get; } = "minecraft";
    public WorldMetrics WorldMetrics { get; } = WorldMetrics.Minecraft;
    protected readonly Serilog.ILogger Logger;

    /// <summary>
    /// Only stores the path and a logger tagged with this class as its SourceContext; LevelDb,
    /// Index, Properties, LevelDatNbt and Registry stay null until InitializeAsync runs, which is
    /// why instances are created through OpenAsync.
    /// </summary>
    protected BedrockWorld(string path, Serilog.ILogger logger)
    {
        RootPath = path;
        Logger = logger.ForContext("SourceContext", nameof(BedrockWorld));
    }

    public LevelDb.Db LevelDb { get; private set; }
    public BedrockWorldIndex Index { get; private set; }
    public IWorldProperties Properties { get; private set; }
    public RootTag LevelDatNbt { get; private set; }
    public string RootPath { get; }
    public IWorldRegistry Registry { get; private set; }
    public WorldType Type => WorldType.Bedrock;
    public IReadOnlyList<RequiredBehaviorPack> RequiredBehaviorPacks => _requiredBehaviorPacks;
    public IReadOnlyList<RequiredResourcePack> RequiredResourcePacks => _requiredResourcePacks;
    

    public static async Task<BedrockWorld> OpenAsync(string path, Serilog.ILogger logger, CancellationToken ctsToken, IProgressHandler progressHandler = null)
    {
        var result = new BedrockWorld(path, logger);
        try
        {
            // The token is passed both to Task.Run, so a token cancelled before the work starts
            // prevents initialization, and to InitializeAsync, which hands it to index creation.
            await Task.Run(async () =>
            {
                await result.InitializeAsync(ctsToken, progressHandler).ConfigureAwait(false);
            }, ctsToken).ConfigureAwait(false);
        }
        catch
        {
            // DisposeAsync null-checks LevelDb and Registry, so it can release whatever a failed
            // initialization had managed to create.
            await result.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return result;
    }

    private async Task InitializeAsync(CancellationToken ctsToken, IProgressHandler progressHandler = null)
    {
        var levelDatFileName = Path.Combine(RootPath, "level.dat");
        // The order matters: the registry and store come after level.dat is parsed, and Properties
        // needs both LevelDatNbt and Index.LocalPlayer, so it can only be built once the index
        // exists.
        LevelDatNbt = World.DeserializeLevelDat(levelDatFileName) ?? throw new Exception($"Cannot load level.dat from \"{levelDatFileName}\"");
        Registry = new WorldRegistry(this, Logger);
        LevelDb = new LevelDb.Db(Path.Combine(RootPath, "db"), Logger);
        Index = await BedrockWorldIndex.Create(LevelDb, Logger, ctsToken, progressHandler).ConfigureAwait(false);
        // Checks for cancellation after the index is built, so the pack files are not read once
        // cancellation has been requested.
        ctsToken.ThrowIfCancellationRequested();
        Properties = new BedrockWorldProperties(LevelDatNbt, Index.LocalPlayer);
        _requiredResourcePacks.AddRange(await LoadRequiredPacks<RequiredResourcePack>("world_resource_packs.json").ConfigureAwait(false));
        _requiredBehaviorPacks.AddRange(await LoadRequiredPacks<RequiredBehaviorPack>("world_behavior_packs.json").ConfigureAwait(false));
    }

    /// <summary>
    /// A missing file, a JSON null result or any deserialization exception all give an empty list;
    /// errors are logged, never thrown, so a bad pack file does not stop the world from opening.
    /// </summary>
    private async Task<List<T>> LoadRequiredPacks<T>(string jsonFileName) where T : class
    {
        jsonFileName = Path.Combine(RootPath, jsonFileName);
        if (File.Exists(jsonFileName) == false)
        {
            return [];
        }

        try
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(await File.ReadAllTextAsync(jsonFileName).ConfigureAwait(false)) ?? [];
        }
        catch (Exception)
        {
            Logger.Error("Error deserializing json from file {name}", jsonFileName);
            return [];
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (LevelDb != null)
            await LevelDb.DisposeAsync().ConfigureAwait(false);
        Registry?.Dispose();
    }

    public IEnumerable<string> EnumDimensionIds()
    {
        // Index keys are numeric Bedrock dimension numbers and are converted to string ids here.
        return Index.Dimensions.Keys.Select(d => Dimensions.BedrockNumberToId(d));
    }

    public async Task<IReadOnlyCollection<string>> EnumPlayerIdsAsync()
    {
        // Player ids are the keys of the index's player table, copied into a list.
        return Index.PlayerKeys.Keys.ToList();
    }

    public async Task<IWorldDimension> GetDimensionAsync(string dimensionId, CancellationToken ctsToken, IProgressHandler progressHandler = null)
    {
        var dimensionNumber = Dimensions.IdToBedrockNumber(dimensionId);
        // Returns null when the index has no entry for this dimension number; otherwise each call
        // builds a new dimension object over the shared store and registry.
        if (Index.Dimensions.TryGetValue(dimensionNumber, out var index) == false)
        {
            return null;
        }

        return new BedrockWorldDimension(this, dimensionId, index, Registry, LevelDb);
    }

    public async Task<IPlayer> GetPlayer(string playerId)
    {
        // A null handle means there is no stored record for this id; otherwise the pooled buffer
        // is disposed when reading ends.
        using (var nbtDataHandle = await GetPlayerNbtRaw(playerId).ConfigureAwait(false))
        {
            if (nbtDataHandle == null)
            {
                return null;
            }

            var player = new Player(playerId);
            // Reads the top-level tags with a forward-only little-endian parser instead of
            // building a tag tree, picking out Pos (three floats as the location), Rotation (its
            // first float as the rotation) and DimensionId (converted to a string id); other tags
            // are stepped over.
            using (var reader = new BinaryNbtMemoryParser(nbtDataHandle.Memory, BinaryNbtFormat.LittleEndian))
            {
                reader.BeginChildren();
                while (reader.FetchNextSibling())
                {
                    if (reader.Name == "Pos" && reader.Type == TagType.List && reader.ListItemCount == 3)
                    {
                        reader.BeginChildren();
                        reader.FetchNextSibling();
                        var x = reader.GetFloat();
                        reader.FetchNextSibling();
                        var y = reader.GetFloat();
                        reader.FetchNextSibling();
                        var z = reader.GetFloat();
                        player.Location = new WorldPoint3D(x, y, z);
                        reader.FetchNextSibling();
                    }
                    if (reader.Name == "Rotation" && reader.Type == TagType.List && reader.ListItemCount == 2)
                    {
                        reader.BeginChildren();
                        reader.FetchNextSibling();
                        var yaw = reader.GetFloat();
                        reader.FetchNextSibling();
                        var pitch = reader.GetFloat();
                        player.Rotation = yaw;
                        reader.FetchNextSibling();
                    }
                    else if (reader.Name == "DimensionId")
                    {
                        player.Dimension = Dimensions.BedrockNumberToId(reader.GetInt());
                    }
                }

                return player;
            }
        }
    }

    public async Task<RootTag> GetPlayerNbt(string playerId)
    {
        using var nbtDataHandle = await GetPlayerNbtRaw(playerId).ConfigureAwait(false);
        if (nbtDataHandle == null)
        {
            return null;
        }

        // Unlike GetPlayer, this builds the full tag tree; the raw buffer is released by the using
        // declaration once the method returns.
        return NbtConvert.Deserialize(nbtDataHandle.Memory, BinaryNbtFormat.LittleEndian);
    }

    private async Task<MemoryOwnerMemory> GetPlayerNbtRaw(string playerId)
    {
        // The LevelDB key is the UTF-8 text "player_" followed by the id, so id "abc" looks up
        // "player_abc".
        var nbtData = await LevelDb.GetEntry(Encoding.UTF8.GetBytes($"player_{playerId}")).ConfigureAwait(false);
        if (nbtData == null)
        {
            return null;
        }

        // Wraps the entry bytes in a disposable memory owner that the caller must dispose.
        return new MemoryOwner(nbtData.Value);
    }
}
