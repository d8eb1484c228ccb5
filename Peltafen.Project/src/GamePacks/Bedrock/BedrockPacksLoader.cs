/*
 * Builds a list of resource packs, vanilla first and then each entry of the world's resource_packs
 * folder, and hands it to a single texture source in which later packs override earlier ones.
 * Every block name found in any pack's blocks.json has its top-face texture loaded and averaged
 * into a colour style. For tinted textures, the style asks for a biome tint instead. The texture
 * source owns every pack's storage; it is returned when textures are wanted and disposed
 * otherwise. The texture-styles slot of the result is always null, and the tag list is always
 * empty.
 */
using DynamicModel.Idm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Serilog;
using Peltafen.Common;
using Peltafen.Common.FileStorage;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Textures;
using Peltafen.Level.DataSources.Bedrock;
using Peltafen.Project.GamePacks.Bedrock.Model;

namespace Peltafen.Project.GamePacks.Bedrock;

/// <summary>
/// Loads Bedrock resource packs (the vanilla one, then the world's resource_packs): blocks.json and
/// textures/terrain_texture.json give each block its textures; from them a texture source and average-colour styles.
/// </summary>
public static class BedrockPacksLoader
{
    /// <summary>
    /// Model properties bind to snake_case JSON names, and the serializer also carries three custom
    /// converters.
    /// </summary>
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        Converters = { new BedrockResourceBlockTexturesConverter(), new BedrockTextureConverter(), new BedrockTexturesConverter() },
    });

    public static async Task<(ITextureSource? TextureSource, List<IStyle>? TextureStyles, List<IStyle>? TextureAverageStyles, List<IStylesheetTag>? Tags)> LoadAsync(
        BedrockWorld world,
        string vanillaResourcePackFileName,
        IFactory factory,
        bool useDatapacks,
        bool useTextures,
        bool useAverageColors,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        logger = logger.ForContext("SourceContext", nameof(BedrockPacksLoader));
        var packs = new List<ResourcePack>();
        if (await ResourcePack.OpenAsync(new ZipFileStorage(vanillaResourcePackFileName), logger).ConfigureAwait(false) is { } vanilla)
            packs.Add(vanilla);

        var worldPacks = Path.Combine(world.RootPath, "resource_packs");
        if (useDatapacks && Directory.Exists(worldPacks))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(worldPacks))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Folders open as folder storage, and any other entry opens as a zip archive.
                IFileStorage storage = Directory.Exists(entry) ? new FolderFileStorage(entry) : new ZipFileStorage(entry);
                if (await ResourcePack.OpenAsync(storage, logger).ConfigureAwait(false) is { } pack)
                    packs.Add(pack);
            }
        }

        var textureSource = new BedrockPackTextureSource(packs);
        var averageStyles = new List<IStyle>();
        if (useAverageColors)
        {
            // Names have already had their namespace stripped, so each block is styled once even
            // when several packs define it.
            foreach (var blockName in packs.SelectMany(p => p.Blocks.Keys).Distinct())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var texture = textureSource.FindTexture(blockName);
                // The image reference is released at the end of each iteration, and using also
                // accepts a null reference.
                using var image = await textureSource.GetTextureImage(blockName).ConfigureAwait(false);
                if (texture is null || image is not { } imageRef || ImageUtils.GetAverageColor(imageRef.Item) is not { } color)
                    continue;

                var style = factory.Create<IStyle>();
                style.Selector = "minecraft:" + blockName;
                // With an overlay or tint colour, the style gets a biome tint instead of a fixed
                // colour: foliage for names containing "leaves", grass for all others.
                if (texture.OverlayColor != null || texture.TintColor != null)
                {
                    style.UseBiomeFoliageTint = blockName.Contains("leaves");
                    style.UseBiomeGrassTint = !blockName.Contains("leaves");
                }
                else
                {
                    // ToHex yields eight digits with alpha last, so the first six keep red, green
                    // and blue.
                    style.Color = "#" + new Rgba32(color.R, color.G, color.B).ToHex()[..6];
                }

                averageStyles.Add(style);
            }
        }

        logger.Information("{count} Bedrock packs, {styles} texture styles", packs.Count, averageStyles.Count);
        if (!useTextures)
        {
            // Disposing the source closes every pack storage, which is why the averages are
            // computed first.
            textureSource.Dispose();
            return (null, null, averageStyles, []);
        }

        return (textureSource, null, averageStyles, []);
    }

    private sealed class ResourcePack(IFileStorage storage, string rootPath, Dictionary<string, BedrockResourceBlock> blocks, BedrockTextureAtlas? atlas)
    {
        public IFileStorage Storage { get; } = storage;
        public string RootPath { get; } = rootPath;
        public Dictionary<string, BedrockResourceBlock> Blocks { get; } = blocks;
        public BedrockTextureAtlas? Atlas { get; } = atlas;

        public static async Task<ResourcePack?> OpenAsync(IFileStorage storage, ILogger logger)
        {
            // manifest.json at the root or one folder down
            var roots = storage.GetFileNames().Select(n => n.Replace('\\', '/'))
                .Where(n => n.EndsWith("/manifest.json") && n.Count(c => c == '/') == 1)
                .Select(n => n[..(n.IndexOf('/') + 1)]);
            foreach (var root in roots.Prepend(string.Empty))
            {
                // The first root whose manifest exists and marks a resource pack wins.
                if (await storage.GetStringAsync(root + "manifest.json").ConfigureAwait(false) is not { } manifestJson
                    || !BedrockPackBase.LoadManifestFromJson(manifestJson).IsResourcePack)
                    continue;

                try
                {
                    var blocks = new Dictionary<string, BedrockResourceBlock>();
                    if (await storage.GetStringAsync(root + "blocks.json").ConfigureAwait(false) is { } blocksJson)
                    {
                        var obj = JObject.Parse(blocksJson);
                        // format_version is not a block entry, so it is removed before the loop.
                        obj.Remove("format_version");
                        foreach (var (name, value) in obj)
                            blocks[name.Contains(':') ? name[(name.IndexOf(':') + 1)..] : name] = value!.ToObject<BedrockResourceBlock>(Serializer)!;
                    }

                    var atlasJson = await storage.GetStringAsync(root + "textures/terrain_texture.json").ConfigureAwait(false);
                    var atlas = atlasJson is null ? null : JObject.Parse(atlasJson).ToObject<BedrockTextureAtlas>(Serializer);
                    logger.Information("Bedrock resource pack at \"{root}\": {count} blocks", root, blocks.Count);
                    return new ResourcePack(storage, root, blocks, atlas);
                }
                catch (JsonException ex)
                {
                    logger.Warning(ex, "Bedrock resource pack at \"{root}\" could not be read", root);
                    // A failed pack disposes its storage here, while a returned pack keeps its
                    // storage open for the texture source.
                    storage.Dispose();
                    return null;
                }
            }

            storage.Dispose();
            return null;
        }
    }

    /// <summary>Texture of a block's top face: "minecraft:grass" or "grass".</summary>
    private sealed class BedrockPackTextureSource(List<ResourcePack> packs) : ITextureSource
    {
        public BedrockTexture? FindTexture(string textureName)
        {
            var blockName = textureName.Contains(':') ? textureName[(textureName.IndexOf(':') + 1)..] : textureName;
            // The last pack that defines the block chooses the up-face texture id. The atlas entry
            // is then searched across all packs, so a later pack can replace the texture behind an
            // id defined earlier.
            var textureId = packs.LastOrDefault(p => p.Blocks.ContainsKey(blockName))?.Blocks[blockName].Textures?.Up;
            if (textureId is null)
                return null;
            return packs.Select(p => p.Atlas?.TextureData?.GetValueOrDefault(textureId)?.Textures?.FirstOrDefault())
                .LastOrDefault(t => t?.Path != null);
        }

        public async Task<IRef<Image<Rgba32>>?> GetTextureImage(string textureName)
        {
            if (FindTexture(textureName)?.Path is not { } path)
                return null;
            // Packs are tried newest first, PNG before TGA, each relative to its own root. The
            // first file found is loaded, and the returned reference is the caller's to release.
            foreach (var pack in Enumerable.Reverse(packs))
            {
                var bytes = await pack.Storage.GetBytesAsync(pack.RootPath + path + ".png").ConfigureAwait(false)
                            ?? await pack.Storage.GetBytesAsync(pack.RootPath + path + ".tga").ConfigureAwait(false);
                if (bytes != null)
                    return RefCountable.Create(Image.Load<Rgba32>(bytes));
            }

            return null;
        }

        public bool HasTexture(string textureName) => FindTexture(textureName) != null;

        public void Dispose()
        {
            foreach (var pack in packs)
                pack.Storage.Dispose();
        }
    }
}
