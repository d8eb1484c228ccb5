/*
 * Opens a Java world save and serves its players and dimensions. Construction loads level.dat,
 * which must load, and the optional world_gen_settings.dat, then builds the properties from both
 * and creates the registry that dimensions share. Player files are looked up in playerdata first
 * and players/data second, read whole and gunzipped. They are then either deserialized into a tag
 * tree or scanned in one pass for position, rotation and dimension. Dimensions are built on
 * request, with their region lists refreshed before they are returned.
 */
using System.Buffers;
using CommunityToolkit.HighPerformance.Buffers;
using Serilog;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Registry;
using Compression = Peltafen.Minecraft.Compression;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorld : IWorld
{
    private JavaWorld(string path, ILogger logger)
    {
        RootPath = path;
        Logger = logger.ForContext("SourceContext", "JavaWorld");

        var rootTagPath = Path.Combine(path, "level.dat");

        // A null result from World.DeserializeLevelDat becomes an exception, so a world is never
        // built without level data.
        LevelDatNbt = World.DeserializeLevelDat(rootTagPath)
            ?? throw new Exception($"Cannot load level.dat from \"{rootTagPath}\"");

        var worldGenSettingsNbtPath = Path.Combine(path, "data", "minecraft", "world_gen_settings.dat");
        
        // When the file is missing, WorldGenSettingsNbt stays null, and the properties are built
        // with that null.
        WorldGenSettingsNbt = File.Exists(worldGenSettingsNbtPath)
            ? World.DeserializeLevelDat(worldGenSettingsNbtPath)
            : null;

        Properties = new JavaWorldProperties(LevelDatNbt, WorldGenSettingsNbt);

        // The registry receives this instance, so it is created last, once Logger and Properties
        // are set.
        Registry = new WorldRegistry(this, Logger);
    }

    protected readonly ILogger Logger;

    public static async Task<JavaWorld> OpenAsync(string path, ILogger logger, CancellationToken ctsToken, IProgressHandler? progressHandler = null)
    {
        // The constructor does the synchronous loading; the async initialization step then runs
        // before the world is returned.
        var result = new JavaWorld(path, logger);

        await result.InitializeAsync(ctsToken).ConfigureAwait(false);
        return result;
    }

    private async Task InitializeAsync(CancellationToken ctsToken)
    {
    }

    public RootTag? WorldGenSettingsNbt { get; set; }

    public IDefaultBlockStateResolver? DefaultBlockStateResolver { get; set; }
    
    public IWorldRegistry Registry { get; }

    public WorldType Type => WorldType.Java;

    public WorldMetrics WorldMetrics { get; } = WorldMetrics.Minecraft;

    public async Task<IReadOnlyCollection<string>> EnumPlayerIdsAsync()
    {
        var playerDataDir = Path.Combine(RootPath, "playerdata");

        if (!Directory.Exists(playerDataDir))
        {
            // Falls back to the players/data layout when playerdata is absent.
            playerDataDir = Path.Combine(RootPath, "players", "data");
        }

        if (!Directory.Exists(playerDataDir))
        {
            return Array.Empty<string>();
        }

        // Enumeration runs on the thread pool. Files whose name without .dat is not a Guid are
        // skipped. Accepted names are normalized by Guid.ToString, so an uppercase or unhyphenated
        // name comes back as lowercase hyphenated text.
        return await Task.Run(() =>
        {
            var result = new List<string>();
            var playerIds = Directory.EnumerateFileSystemEntries(playerDataDir, "*.dat");
            foreach(var playerId in playerIds)
            {
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(playerId), out var guid))
                {
                    continue;
                }
                result.Add(guid.ToString());
            }
            return result;
        }).ConfigureAwait(false);
    }

    public async Task<RootTag?> GetPlayerNbt(string playerId)
    {
        // The decompressed buffer is disposed on return, which happens only after the awaited
        // deserialization has finished with it.
        using var mem = await GetPlayerNbtRaw(playerId).ConfigureAwait(false);
        if (mem == null)
        {
            return null;
        }

        return await Task.Run(() =>
        {
            return NbtConvert.Deserialize(mem.Memory, Peltafen.Minecraft.Nbt.Parsers.BinaryNbtFormat.Default);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when neither folder holds the file or the file is empty. Otherwise the whole
    /// file is read into a pooled buffer, released on return, and gunzipped into a new owner that
    /// the caller must dispose.
    /// </summary>
    private async Task<IMemoryOwner<byte>?> GetPlayerNbtRaw(string playerId)
    {
        var mcPath = Path.Combine(RootPath, "playerdata", $"{playerId}.dat");

        if (!File.Exists(mcPath))
        {
            mcPath = Path.Combine(RootPath, "players", "data", $"{playerId}.dat");
        }
        
        if (!File.Exists(mcPath))
        {
            return null;
        }

        // The sharing flags let other processes keep writing, replacing or deleting the file while
        // it is read.
        await using var fileStream = new FileStream(mcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The length is cast to int because one buffer holds the entire file.
        var fileLength = (int) fileStream.Length;
        if (fileLength == 0)
        {
            return null;
        }
        
        using var compressedMemory = MemoryOwner<byte>.Allocate(fileLength);

        // A single Read must fill the buffer; a shorter read throws EndOfStreamException.
        if (fileStream.Read(compressedMemory.Span) != fileLength)
        {
            throw new EndOfStreamException();
        }

        return Compression.GZip.Decompress(compressedMemory.Memory);
    }

    public async Task<IPlayer?> GetPlayer(string id)
    {
        // The player is scanned straight from the decompressed bytes without building a tag tree.
        // A missing file, an empty file or an empty decompressed result yields null.
        using var compressedMemory = await GetPlayerNbtRaw(id).ConfigureAwait(false);
        {
            if (compressedMemory == null || compressedMemory.Memory.Length == 0)
            {
                return null;
            }

            var player = new Peltafen.Level.Registry.Player(id);

            using var memReader = new Peltafen.Minecraft.Nbt.Parsers.BinaryNbtMemoryParser(compressedMemory.Memory, Peltafen.Minecraft.Nbt.Parsers.BinaryNbtFormat.Default);
            {
                // Steps into the root compound, so each FetchNextSibling moves to the next
                // top-level tag.
                memReader.BeginChildren();

                while (memReader.FetchNextSibling())
                {
                    // Only a three-entry Pos list is read, by stepping into it and reading x, y
                    // and z in that order.
                    if (memReader.Name == "Pos" && memReader.Type == TagType.List && memReader.ListItemCount == 3)
                    {
                        memReader.BeginChildren();
                        memReader.FetchNextSibling();
                        var x = memReader.GetDouble();
                        memReader.FetchNextSibling();
                        var y = memReader.GetDouble();
                        memReader.FetchNextSibling();
                        var z = memReader.GetDouble();

                        player.Location = new WorldPoint3D(x, y, z);
                        memReader.FetchNextSibling();
                    }

                    // Rotation entries are read as floats, and only the first one becomes the
                    // player's rotation.
                    if (memReader.Name == "Rotation" && memReader.Type == TagType.List && memReader.ListItemCount == 2)
                    {
                        memReader.BeginChildren();
                        memReader.FetchNextSibling();
                        var x = memReader.GetFloat();
                        memReader.FetchNextSibling();
                        var y = memReader.GetFloat();

                        player.Rotation = x;
                        memReader.FetchNextSibling();
                    }
                    else if (memReader.Name == "Dimension")
                    {
                        // A Dimension value that parses as an integer is mapped through
                        // JavaNumberToId; any other text, such as minecraft:the_nether, is kept as
                        // it is.
                        player.Dimension = int.TryParse(memReader.GetAsString(), out var dimension)
                            ? Dimensions.JavaNumberToId(dimension)
                            : memReader.GetAsString();
                    }
                }

                return player;
            }
        }
    }

    public Peltafen.Minecraft.Nbt.Tags.RootTag LevelDatNbt { get; }
    public string RootPath { get; }

    public string DefaultNamespace { get; } = "minecraft";

    public IEnumerable<string> EnumDimensionIds()
    {
        return JavaGameFolder.EnumDimensionIds(RootPath);
    }

    public async Task<IWorldDimension> GetDimensionAsync(string dimensionId, CancellationToken ctsToken, IProgressHandler? progressHandler = null)
    {
        // Both folders come from the same dimension directory, and the dimension number is always
        // null for Java worlds.
        var dimension = new JavaWorldDimension(
            this,
            Path.Combine(JavaGameFolder.GetDimensionPath(RootPath, dimensionId), "region"),
            Path.Combine(JavaGameFolder.GetDimensionPath(RootPath, dimensionId), "entities"),
            dimensionId, 
            null,
            Registry
        );

        // The block regions are refreshed and then the entity regions, one after the other, before
        // the dimension is handed back.
        await dimension.Regions.RefreshAsync(ctsToken, progressHandler).ConfigureAwait(false);
        await dimension.EntityRegions.RefreshAsync(ctsToken, progressHandler).ConfigureAwait(false);

        return dimension;
    }

    public IJavaWorldProperties Properties { get; }
    IWorldProperties IWorld.Properties => Properties;

    public async ValueTask DisposeAsync()
    {
        // Only the registry is disposed here.
        Registry.Dispose();
    }
}
