/*
 * Finds datapacks and mods near a Java world, opens each one as a JavaDataPack, and derives biome
 * tint colors and texture styles from the loaded packs. The scan identifies datapack archives by a
 * pack id in pack.mcmeta and mods by Fabric JSON or Forge/NeoForge TOML metadata. Fabric jars
 * nested inside other jars are recorded as a chain of inner paths. LoadDataPacksAsync reopens each
 * found archive, with GetNestedZipAsync unwrapping nested chains, and returns the non-empty packs
 * as reference-counted handles. Those handles then feed LoadBiomeTintsAsync and
 * LoadJavaTextureStyles, which put the vanilla pack ahead of the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicModel.Idm;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Tomlyn;
using Tomlyn.Model;
using Peltafen.Common;
using Peltafen.Common.FileStorage;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Textures;
using Peltafen.Level.DataSources.Java;
using Peltafen.Project.GamePacks.Java.Model;
using Serilog;

namespace Peltafen.Project.GamePacks.Java;

public static class JavaPacksLoader
{
    /// <summary>
    /// Both discovery scans finish before any pack is opened. Datapacks are added to the result
    /// before mods, so the list order is all datapacks, then all mods, each in discovery order. A
    /// failing archive is logged and skipped, so one bad file never stops the rest from loading.
    /// </summary>
    public static async Task<List<IRef<JavaDataPack>>> LoadDataPacksAsync(JavaWorld world, ILogger logger)
    {
        logger.Information("Loading datapacks and mods");
        var packs = new List<IRef<JavaDataPack>>();

        var packsToLoad = await GetAvailableDatapacks(world, logger).ConfigureAwait(false);
        var modsToLoad = await GetAvailableMods(world, logger).ConfigureAwait(false);

        foreach (var packToLoad in packsToLoad)
        {
            try
            {
                // A datapack is always a top-level archive, so it is opened straight from its file
                // with no nested unwrapping.
                var pack = await JavaDataPack
                    .OpenAsync(
                        RefCountable.Create<IFileStorage>(new ZipFileStorage(packToLoad.FileName)).Value,
                        string.Empty,
                        logger)
                    .ConfigureAwait(false);

                // Packs that open but report IsEmpty are left out of the result.
                if (!pack.IsEmpty)
                {
                    packs.Add(RefCountable.Create<JavaDataPack>(pack).Value);

                    logger.Information($"Loaded datapack from \"{packToLoad.FileName}\"");
                }
            }
            catch (Exception error)
            {
                logger.Error(error, $"Error loading datapack from \"{packToLoad.FileName}\"");
            }
        }

        foreach (var modToLoad in modsToLoad)
        {
            try
            {
                // A mod may sit several jars deep. GetNestedZipAsync follows its SubFileName chain
                // down to the innermost archive before that archive is opened as a pack.
                var pack = await JavaDataPack
                    .OpenAsync(
                        await GetNestedZipAsync(modToLoad.FileName, modToLoad.SubFileName).ConfigureAwait(false),
                        string.Empty,
                        logger)
                    .ConfigureAwait(false);

                if (!pack.IsEmpty)
                {
                    packs.Add(RefCountable.Create<JavaDataPack>(pack).Value);

                    logger.Information($"Loaded mod from from \"{modToLoad.FileName}\" (\"{modToLoad.SubFileName}\")");
                }
            }
            catch (Exception error)
            {
                logger.Error(error, $"Error loading mod from \"{modToLoad.FileName}\" (\"{modToLoad.SubFileName}\")");
            }
        }

        return packs;
    }

    /// <summary>
    /// Two folders are searched: the world's own datapacks folder, and a datapacks folder two
    /// directories above the world root. For each folder, .zip files are listed before .jar files.
    /// </summary>
    private static async Task<List<AvailableDatapack>> GetAvailableDatapacks(
        JavaWorld world,
        ILogger logger)
    {
        var paths = new[]
        {
            Path.Combine(world.RootPath, "datapacks"),
            Path.Combine(world.RootPath, "..", "..", "datapacks")
        };

        var result = new List<AvailableDatapack>();

        foreach (var path in paths)
        {
            result.AddRange(await GetAvailableDatapacks(path, "*.zip", logger).ConfigureAwait(false));
            result.AddRange(await GetAvailableDatapacks(path, "*.jar", logger).ConfigureAwait(false));
        }

        return result;
    }

    /// <summary>
    /// Returns an empty list when the folder does not exist. An archive counts as a datapack only
    /// if it has a pack.mcmeta with a string at pack.id. Any other archive is skipped silently, and
    /// a parse or read error skips it with a logged error.
    /// </summary>
    private static async Task<List<AvailableDatapack>> GetAvailableDatapacks(
        string path,
        string pattern,
        ILogger logger)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        logger.Information($"Searching for {pattern} datapacks in \"{path}\"");
        var result = new List<AvailableDatapack>();

        foreach (var fileName in Directory.EnumerateFiles(path, pattern))
        {
            try
            {
                using var fileStorage = new ZipFileStorage(fileName);
                var json = await fileStorage.GetStringAsync("pack.mcmeta").ConfigureAwait(false);

                if (json == null)
                {
                    continue;
                }

                var meta = JObject.Parse(json);
                var id = meta.SelectToken("pack.id")?.Value<string>();

                if (id == null)
                {
                    continue;
                }

                result.Add(new AvailableDatapack
                {
                    Id = id,
                    FileName = fileName,
                });

                logger.Information($"Found datapack id=\"{id}\" in \"{fileName}\"");
            }
            catch (Exception error)
            {
                logger.Error(error, $"Error checking datapack in \"{fileName}\"");
            }
        }

        return result;
    }

    /// <summary>
    /// Reads fabric.mod.json from the given storage and adds this mod plus every jar it lists under
    /// "jars", recursing into each one. subFileNames holds the path from the outer file down to the
    /// current archive: null for the top-level jar, and the recursion appends one path per level. A
    /// mod with no id or no version returns nothing, including its nested jars.
    /// </summary>
    private static async Task<List<AvailableMod>> GetAvailableFabricMods(
        string fileName,
        ZipFileStorage fileStorage,
        string[] subFileNames = null)
    {
        var json = await fileStorage.GetStringAsync("fabric.mod.json").ConfigureAwait(false);

        if (json == null)
        {
            return [];
        }

        var result = new List<AvailableMod>();
        var meta = JObject.Parse(json);
        var id = meta.SelectToken("id")?.Value<string>();
        var version = meta.SelectToken("version")?.Value<string>();

        if (id == null || version == null)
        {
            return [];
        }

        result.Add(new AvailableMod
        {
            Id = id,
            Version = version,
            FileName = fileName,
            SubFileName = subFileNames,
        });

        // Each entry in "jars" is expected to have a "file" path inside the current archive.
        // Entries with no path, or whose bytes cannot be read, are skipped.
        var nested = meta.SelectToken("jars")?.AsEnumerable();

        if (nested != null)
        {
            foreach (var entry in nested)
            {
                var path = entry.SelectToken("file")?.Value<string>();

                if (path == null)
                {
                    continue;
                }

                var bytes = await fileStorage.GetBytesAsync(path).ConfigureAwait(false);

                if (bytes == null)
                {
                    continue;
                }

                // The nested jar is opened from memory and is disposed at the end of each loop
                // pass, after the recursive scan has finished with it.
                using var modFs = new ZipFileStorage(new ZipArchive(new MemoryStream(bytes)));

                // Building a new array at each level keeps sibling entries from sharing one chain.
                // For example, a jar found at "a.jar" inside "b.jar" inside the outer file is
                // recorded with SubFileName ["b.jar", "a.jar"].
                result.AddRange(
                    await GetAvailableFabricMods(
                            fileName,
                            modFs,
                            (subFileNames ?? []).Append(path).ToArray())
                        .ConfigureAwait(false));
            }
        }

        return result;
    }

    /// <summary>
    /// Only one folder is searched, a mods folder two directories above the world root, with .zip
    /// files listed before .jar files.
    /// </summary>
    private static async Task<List<AvailableMod>> GetAvailableMods(JavaWorld world, ILogger logger)
    {
        var paths = new[]
        {
            Path.Combine(world.RootPath, "..", "..", "mods")
        };

        var result = new List<AvailableMod>();

        foreach (var path in paths)
        {
            result.AddRange(await GetAvailableMods(path, "*.zip", logger).ConfigureAwait(false));
            result.AddRange(await GetAvailableMods(path, "*.jar", logger).ConfigureAwait(false));
        }

        return result;
    }

    /// <summary>
    /// Fabric metadata takes priority: an archive with fabric.mod.json is handled only by the
    /// Fabric path. Otherwise mods.toml is read first and neoforge.mods.toml only if mods.toml is
    /// missing. Any exception while reading an archive skips that file with a logged error.
    /// </summary>
    private static async Task<List<AvailableMod>> GetAvailableMods(
        string path,
        string pattern,
        ILogger logger)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        logger.Information($"Searching for {pattern} mods in \"{path}\"");
        var result = new List<AvailableMod>();

        foreach (var fileName in Directory.EnumerateFiles(path, pattern))
        {
            logger.Information($"Checking \"{fileName}\"");

            try
            {
                using var fileStorage = new ZipFileStorage(fileName);

                if (fileStorage.HasFile("fabric.mod.json"))
                {
                    result.AddRange(await GetAvailableFabricMods(fileName, fileStorage).ConfigureAwait(false));
                    continue;
                }

                var toml = await fileStorage.GetStringAsync("META-INF/mods.toml").ConfigureAwait(false)
                    ?? await fileStorage.GetStringAsync("META-INF/neoforge.mods.toml").ConfigureAwait(false);

                if (toml == null)
                {
                    continue;
                }

                var meta = TomlSerializer.Deserialize<TomlTable>(toml);

                if (meta == null)
                {
                    continue;
                }

                var mods = meta["mods"] as TomlTableArray;

                if (mods == null)
                {
                    continue;
                }

                // Only the first entry of the TOML "mods" array is recorded. Any further mods
                // declared in the same file are not listed.
                var mod = mods.FirstOrDefault();

                if (mod == null)
                {
                    continue;
                }

                var id = mod["modId"] as string;
                var version = mod["version"] as string;

                // This placeholder is filled in from the jar manifest. The scan takes the first
                // line whose text before the first colon is exactly Implementation-Version, and
                // the value is the rest of that line, trimmed.
                if (version == "${file.jarVersion}")
                {
                    var manifest = await fileStorage.GetStringAsync("META-INF/MANIFEST.MF").ConfigureAwait(false);

                    if (manifest == null)
                    {
                        continue;
                    }

                    using var reader = new StringReader(manifest);

                    while (reader.ReadLine() is { } line)
                    {
                        var colonIndex = line.IndexOf(':');

                        if (colonIndex >= 0)
                        {
                            var key = line[..colonIndex];

                            if (key == "Implementation-Version")
                            {
                                version = line[(colonIndex + 1)..].Trim();
                                break;
                            }
                        }
                    }
                }

                if (id == null || version == null)
                {
                    continue;
                }

                result.Add(new AvailableMod
                {
                    Id = id,
                    Version = version,
                    FileName = fileName,
                });

                logger.Information($"Found mod id=\"{id}\" version=\"{version}\" in \"{fileName}\"");
            }
            catch (Exception error)
            {
                logger.Error(error, $"Skipped \"{fileName}\"");
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when there is no color map or when the biome lacks a temperature or downfall.
    /// Both inputs are clamped to 0..1, and downfall is scaled by temperature, which keeps lookups
    /// inside the lower triangle of the map. The map is indexed from 0 to 255 on each axis.
    /// Example: temperature 0.5 and downfall 1 give height 0.5, so x = floor(0.5*255) = 127 and y =
    /// 127.
    /// </summary>
    private static Rgb24? GetMappedColor(Image<Rgba32> foliageMap, double? temperature, double? downfall)
    {
        if (foliageMap == null || !temperature.HasValue || !downfall.HasValue)
        {
            return null;
        }

        var temp = Math.Clamp(temperature.Value, 0, 1);
        var height = Math.Clamp(downfall.Value, 0, 1);

        height *= temp;

        // Transform referential to bottom-left (as in Minecraft)
        var x = (int)Math.Floor((1 - temp) * 255);
        var y = (int)Math.Floor((1 - height) * 255);

        var pixel = foliageMap[x, y];

        return new Rgb24(pixel.R, pixel.G, pixel.B);
    }

    /// <summary>
    /// The outer file is opened, then each step reads the next inner archive's bytes and opens them
    /// from memory. Bytes are read before the previous storage is disposed, because they come from
    /// that storage. With null subFileNames, the outer archive itself is returned. The caller takes
    /// ownership of the returned handle.
    /// </summary>
    private static async Task<IRef<IFileStorage>> GetNestedZipAsync(string fileName, string[] subFileNames)
    {
        var fileStorage = RefCountable.Create<IFileStorage>(new ZipFileStorage(fileName)).Value;

        if (subFileNames != null)
        {
            foreach (var subFileName in subFileNames)
            {
                var bytes = await fileStorage.Item.GetBytesAsync(subFileName).ConfigureAwait(false);

                fileStorage.Dispose();
                fileStorage = RefCountable.Create<IFileStorage>(new ZipFileStorage(new ZipArchive(new MemoryStream(bytes)))).Value;
            }
        }

        return fileStorage;
    }

    /// <summary>
    /// Builds a map from biome key to tint colors. Packs are visited in list order, so a biome
    /// defined by a later pack replaces an earlier entry with the same key. An explicit foliage or
    /// grass color always wins over the color-map lookup. Water has no map fallback.
    /// </summary>
    public static async Task<Dictionary<string, TerrainRendererBiomeTints>> LoadBiomeTintsAsync(
        List<IRef<JavaDataPack>> packs,
        ITextureSource textureSource,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, TerrainRendererBiomeTints>();
        // Either color map may be missing, which is why the lookups below use foliageMap?.Item and
        // grassMap?.Item. A missing map makes GetMappedColor return null, and the tint then stays
        // unset unless the biome has an explicit color.
        var foliageMap = await textureSource.GetTextureImage("minecraft:colormap/foliage").ConfigureAwait(false);
        var grassMap = await textureSource.GetTextureImage("minecraft:colormap/grass").ConfigureAwait(false);

        foreach (var pack in packs)
        {
            foreach (var biome in pack.Item.Biomes)
            {
                var tint = new TerrainRendererBiomeTints
                {
                    Foliage = (biome.Value.FoliageColor
                            ?? GetMappedColor(foliageMap?.Item, biome.Value.Temperature, biome.Value.Downfall))
                        ?.ToRgba32(),
                    Grass = (biome.Value.GrassColor
                            ?? GetMappedColor(grassMap?.Item, biome.Value.Temperature, biome.Value.Downfall))
                        ?.ToRgba32(),
                    Water = biome.Value.WaterColor?.ToRgba32(),
                };

                result[biome.Key] = tint;
            }
        }

        return result;
    }

    /// <summary>
    /// The vanilla pack is placed first in both the texture source and allPacks, so every
    /// GetDatapackStyles call can resolve textures across all packs.
    /// </summary>
    public static async Task<(
        ITextureSource TextureSource,
        List<IStyle> TextureStyles,
        List<IStyle> TextureAverageStyles,
        List<IStyle> TintStyles,
        List<IStylesheetTag> Tags)> LoadJavaTextureStyles(
        IFactory factory,
        IRef<JavaDataPack> vanillaPack,
        IReadOnlyList<IRef<JavaDataPack>> datapacks,
        bool useAverageColors,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var textureSource = new JavaDatapackTextureSource(datapacks.Prepend(vanillaPack));
        var textureStyles = new List<IStyle>();
        var textureAverageStyles = new List<IStyle>();
        var tintStyles = new List<IStyle>();
        var tags = new List<IStylesheetTag>();
        var allPacks = datapacks.Prepend(vanillaPack).ToList();

        // The vanilla pack contributes only tint styles here.
        await JavaTextureAverageSetter.GetDatapackStyles(
            vanillaPack,
            allPacks,
            textureSource,
            factory,
            null,
            null,
            tintStyles,
            null,
            null,
            logger).ConfigureAwait(false);

        // Each extra datapack contributes tint styles and tags. It adds average-color styles only
        // when useAverageColors is true, because otherwise a null list is passed in place of
        // textureAverageStyles.
        foreach (var datapack in datapacks)
        {
            await JavaTextureAverageSetter.GetDatapackStyles(
                datapack,
                allPacks,
                textureSource,
                factory,
                null,
                useAverageColors ? textureAverageStyles : null,
                tintStyles,
                tintStyles,
                tags,
                logger).ConfigureAwait(false);
        }

        return (textureSource, textureStyles, textureAverageStyles, tintStyles, tags);
    }
}
