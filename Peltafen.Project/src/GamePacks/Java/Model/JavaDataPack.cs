using System.Text.Json;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Serilog;
using Peltafen.Common;
using Peltafen.Common.FileStorage;
using Peltafen.Core.Serialization;

namespace Peltafen.Project.GamePacks.Java.Model;

/// <summary>
/// A Java resource/data pack, a mod or the client JAR: its block states, block models and biomes
/// (assets/NS/blockstates, assets/NS/models, data/NS/worldgen/biome), and its textures read on demand.
/// Keys are namespaced: "minecraft:stone", "minecraft:block/stone", "minecraft:plains".
/// </summary>
public class JavaDataPack : IDisposable
{
    private readonly IRef<IFileStorage>? _fileStorage;
    private readonly string _rootPath;
    private readonly Dictionary<string, string> _textureFiles = new();
    private readonly Dictionary<string, JavaDataPackBlockState> _blockStates = new();
    private readonly Dictionary<string, JavaDataPackBlockModel> _models = new();
    private readonly Dictionary<string, JavaDataPackBiome> _biomes = new();

    private JavaDataPack(IRef<IFileStorage>? fileStorage, string rootPath, JavaDataPackHeader header)
    {
        _fileStorage = fileStorage;
        _rootPath = rootPath;
        Header = header;
    }

    public JavaDataPackHeader Header { get; }
    public IReadOnlyDictionary<string, JavaDataPackBlockState> BlockStates => _blockStates;
    public IReadOnlyDictionary<string, JavaDataPackBlockModel> Models => _models;
    public IReadOnlyDictionary<string, JavaDataPackBiome> Biomes => _biomes;
    /// <summary>
    /// A pack counts as empty when nothing at all was indexed from it.
    /// </summary>
    public bool IsEmpty => _blockStates.Count == 0 && _models.Count == 0 && _biomes.Count == 0 && _textureFiles.Count == 0;

    /// <summary>Opens a pack file (zip or jar); a file that is not there gives an empty pack.</summary>
    public static Task<JavaDataPack> OpenAsync(string fileName, ILogger logger)
    {
        if (!File.Exists(fileName))
        {
            logger.Warning("Pack \"{FileName}\" not found", fileName);
            // A missing file yields a pack with no storage, so every texture lookup returns null.
            // Its id comes from the file name: "vanilla.jar" gives "vanilla".
            return Task.FromResult(new JavaDataPack(null, string.Empty, new JavaDataPackHeader { Id = Path.GetFileNameWithoutExtension(fileName) }));
        }

        return OpenAsync(RefCountable.Create<IFileStorage>(new ZipFileStorage(fileName)).Value, string.Empty, logger);
    }

    /// <summary>Opens the pack held in <paramref name="fileStorage"/> under <paramref name="rootPath"/>; the pack owns the storage reference.</summary>
    public static async Task<JavaDataPack> OpenAsync(IRef<IFileStorage> fileStorage, string rootPath, ILogger logger)
    {
        // Ensures rootPath ends with '/' so the prefix test and slicing below line up. An empty
        // rootPath means the archive root.
        if (rootPath.Length > 0 && !rootPath.EndsWith('/'))
            rootPath += "/";

        var storage = fileStorage.Item;
        var header = new JavaDataPackHeader();
        if (await storage.GetStringAsync(rootPath + "pack.mcmeta").ConfigureAwait(false) is { } mcmeta)
        {
            // Comments and trailing commas are accepted. A missing "pack" object leaves the header
            // fields null.
            var pack = JsonNode.Parse(mcmeta, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })?["pack"];
            header.Id = pack?["id"]?.ToString();
            header.Description = pack?["description"]?.ToString();
        }

        var result = new JavaDataPack(fileStorage, rootPath, header);
        // Backslashes are normalized, and names are snapshotted before the awaits inside the loop.
        foreach (var name in storage.GetFileNames().Select(n => n.Replace('\\', '/')).ToList())
        {
            if (!name.StartsWith(rootPath, StringComparison.Ordinal))
                continue;

            // assets/NS/KIND/PATH.EXT or data/NS/worldgen/biome/PATH.json
            var parts = name[rootPath.Length..].Split('/', 4);
            if (parts.Length < 4)
                continue;
            var (root, ns, kind, path) = (parts[0], parts[1], parts[2], parts[3]);
            var extension = Path.GetExtension(path);
            var id = $"{ns}:{path[..^extension.Length]}";

            try
            {
                // An entry that fails to read is logged and skipped, and the rest of the pack
                // still loads. A repeated id keeps the last entry in enumeration order.
                switch (root, kind, extension)
                {
                    case ("assets", "textures", ".png"):
                        // Textures are only indexed here and read on demand.
                        result._textureFiles[id] = name;
                        break;
                    case ("assets", "blockstates", ".json"):
                        result._blockStates[id] = await result.ReadJsonAsync<JavaDataPackBlockState>(name).ConfigureAwait(false);
                        break;
                    case ("assets", "models", ".json"):
                        result._models[id] = await result.ReadJsonAsync<JavaDataPackBlockModel>(name).ConfigureAwait(false);
                        break;
                    case ("data", "worldgen", ".json") when path.StartsWith("biome/"):
                        // "data/minecraft/worldgen/biome/plains.json" becomes "minecraft:plains".
                        result._biomes[$"{ns}:{path["biome/".Length..^extension.Length]}"] = await result.ReadBiomeAsync(name).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Warning("Skipped \"{Entry}\" of pack {Pack}: {Message}", name, header.Id, e.Message);
            }
        }

        logger.Information("Pack {Pack}: {BlockStates} block states, {Models} models, {Textures} textures, {Biomes} biomes",
            header.Id, result._blockStates.Count, result._models.Count, result._textureFiles.Count, result._biomes.Count);
        return result;
    }

    public bool HasTexture(string textureName) => _textureFiles.ContainsKey(textureName);

    public async Task<Image<Rgba32>?> GetTextureAsync(string textureName)
    {
        if (_fileStorage is not { } storage || !_textureFiles.TryGetValue(textureName, out var fileName))
            return null;
        var bytes = await storage.Item.GetBytesAsync(fileName).ConfigureAwait(false);
        // Image.Load throws on data it cannot decode, and nothing here catches that.
        return bytes is null ? null : Image.Load<Rgba32>(bytes);
    }

    public void Dispose()
    {
        _fileStorage?.Dispose();
    }

    private async Task<T> ReadJsonAsync<T>(string fileName)
    {
        // Storage is present here because this is only called from OpenAsync with a storage.
        var json = await _fileStorage!.Value.Item.GetStringAsync(fileName).ConfigureAwait(false);
        // Deserializing the JSON literal null gives null, which throws, so OpenAsync skips that
        // entry.
        return JsonSerializer.Deserialize<T>(json!, JavaPackJson.Options) ?? throw new InvalidDataException("empty JSON");
    }

    private async Task<JavaDataPackBiome> ReadBiomeAsync(string fileName)
    {
        var json = await _fileStorage!.Value.Item.GetStringAsync(fileName).ConfigureAwait(false);
        var node = JsonNode.Parse(json!, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        var effects = node["effects"];
        return new JavaDataPackBiome
        {
            Temperature = (double?)node["temperature"],
            Downfall = (double?)node["downfall"],
            FoliageColor = ToColor(effects?["foliage_color"]),
            GrassColor = ToColor(effects?["grass_color"]),
            WaterColor = ToColor(effects?["water_color"]),
        };

        // Colors are packed 0xRRGGBB ints, and the byte casts keep the low 8 bits. Example:
        // 4159204 = 0x3F76E4 gives (63, 118, 228). A non-integer value gives null.
        static Rgb24? ToColor(JsonNode? value)
            => value is JsonValue v && v.TryGetValue<int>(out var rgb) ? new Rgb24((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) : null;
    }
}
