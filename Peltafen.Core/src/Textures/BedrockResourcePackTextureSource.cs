/*
 * Serves block textures from a Bedrock resource pack zip. The constructor opens the archive, finds
 * the pack root from the first manifest.json that declares a Resources module, and parses
 * blocks.json and textures/terrain_texture.json beneath it. A lookup goes from texture name to
 * block name, from the block entry to its up-face texture id, and from the atlas entry to the
 * first texture's path. The image is then read from that path with a .png or .tga extension. The
 * archive stays open until Dispose, and image reads are serialized through an async lock.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using Nito.AsyncEx;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Textures.BedrockResourcePacks;
using Peltafen.Level;
using Serilog;


namespace Peltafen.Core.Textures;

public class BedrockResourcePackTextureSource : ITextureSource, IDisposable
{
    private readonly ZipArchive _zip;

    /// <summary>
    /// Serializes opening and decoding entries, because every entry reads from the one archive file
    /// stream.
    /// </summary>
    private readonly AsyncLock _zipLock = new();

    public static ILogger Logger = Log.ForContext("SourceContext", "BedrockResourcePackTextureSource");

    public BedrockResourcePackTextureSource(string zipFileName)
    {
        ZipFileName = zipFileName;
        // The archive owns the file stream and closes it on disposal because leaveOpen is false.
        // FileShare.ReadWrite lets other processes keep the file open for writing.
        _zip = new ZipArchive(new FileStream(ZipFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            ZipArchiveMode.Read, false);

        BasePath = FindBasePath();

        // With no resource manifest, Blocks and Atlas stay null, so every lookup returns null and
        // HasTexture is false.
        if (BasePath == null)
        {
            return;
        }
        
        
        // Zip entry names use forward slashes, so any backslash that Path.Combine inserts is
        // replaced. For a pack at the archive root the base path is empty and this resolves to
        // blocks.json.
        using (var blockReader = new StreamReader(_zip.GetEntry(Path.Combine(BasePath,
                                                                    "blocks.json").Replace('\\', '/')).Open()))
        {
            Blocks = BedrockResourcePackLoader.LoadBlocks(blockReader.ReadToEnd());


            using (var textureReader = new StreamReader(_zip.GetEntry(Path.Combine(BasePath, "textures",
                                                                           "terrain_texture.json").Replace('\\',
                        '/')).Open()))
            {
                Atlas = BedrockResourcePackLoader.LoadTextureAtlas(textureReader.ReadToEnd());
            }
        }

    }

    public string ZipFileName { get; }

    public BedrockTextureAtlas Atlas { get; set; }

    public Dictionary<string, BedrockResourceBlock> Blocks { get; set; }


    public string BasePath { get; set; }

    public void Dispose()
    {
        _zip.Dispose();
    }
    
    
    
    public async Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName)
    {
        var texturePath = GetBlockTexture(textureName)?.Path;
        if (texturePath == null) return null;

        return RefCountable.Create(await LoadTextureFromPath(texturePath).ConfigureAwait(false));
    }

    public bool HasTexture(string textureName)
    {
        return GetBlockTexture(textureName)?.Path != null;
    }

    private string? FindBasePath()
    {
        // Entries are scanned in archive order with a case-insensitive name match. The first one
        // that is a resource manifest decides the root, and its directory becomes BasePath.
        foreach (var entry in _zip.Entries
                     .Where(e => string.Equals(e.Name, "manifest.json", StringComparison.OrdinalIgnoreCase)))
        {
            if (IsResourceManifest(entry))
            {
                return Path.GetDirectoryName(entry.FullName).Replace('\\', '/');
            }
        }

        return null;
    }

    private BedrockTexture? GetBlockTexture(string textureName)
    {
        // Only the name part is used as the blocks.json key, and the namespace is discarded.
        Level.NamespaceParser.GetNameAndNamespace(textureName, out _, out var blockName);

        if (Blocks == null || Atlas == null || !Blocks.TryGetValue(blockName, out var block)) return null;

        // Only the up face is used, whatever other faces the block defines.
        var textureId = block.Textures?.Up;

        if (textureId == null)
        {
            return null;
        }

        if (!(Atlas.TextureData?.TryGetValue(textureId, out var textureItem) ?? false))
        {
            return null;
        }

        var textures = textureItem.Textures;
        if (textures == null)
        {
            return null;
        }

        // The first texture in the atlas entry is used, and an empty list gives null.
        return textures.FirstOrDefault();
    }

    

    private bool IsResourceManifest(ZipArchiveEntry entry)
    {
        using (var reader = new StreamReader(entry.Open()))
        {
            var manifest = BedrockResourcePackLoader.LoadManifest(reader.ReadToEnd());

            var modules = manifest.Modules;
            if (modules == null)
            {
                return false;
            }

            // A manifest counts as a resource pack when any module has the Resources type. Modules
            // with no type are null and never match.
            return modules.Any(m => m.Type == ManifestModuleType.Resources);
        }
    }

    private async Task<Image<Rgba32>?> LoadTextureFromPath(string texturePath)
    {
        var name = Path.Combine(BasePath, texturePath).Replace('\\', '/');
        

        // The PNG entry is preferred, and TGA is tried only when no PNG exists under that path.
        var entry = _zip.GetEntry(name + ".png") ?? _zip.GetEntry(name + ".tga");
        if (entry == null)
        {
            return null;
        }

        using (await _zipLock.LockAsync())
        {
            await using var stream = entry.Open();

            return await Image.LoadAsync<Rgba32>(stream).ConfigureAwait(false);
        }
    }
}
