/*
 * Reads zip data packs and collects per-biome foliage, grass and water tint colours from their
 * worldgen biome JSON entries into a dictionary keyed "namespace:biome". Archives are read in the
 * given order, and each matching entry is parsed leniently. Any colours found under "effects" are
 * stored as hex strings on a BiomeTints value. A later entry with the same key overwrites only the
 * colours it sets, so file and entry order decide precedence. The options turn each tint kind off
 * separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Serilog;
using Peltafen.Core.Render.Terrain;

namespace Peltafen.Project.DataPacks;

public static class DataPackBiomeSettingsLoader
{
    public static ILogger Logger = Serilog.Log.ForContext("SourceContext", "DataPackBiomes");

    public static Dictionary<string, BiomeTints> LoadBiomeSettingsFromDataPacks(IEnumerable<string> fileNames, DataPackBiomeSettingsLoaderOptions options)
    {
        var biomeSettings = new Dictionary<string, BiomeTints>();

        // Group 1 is the namespace folder and group 2 the biome path, which may hold slashes
        // because \S matches '/'; "data/mypack/worldgen/biome/cave/deep.json" yields key
        // "mypack:cave/deep".
        var datapackRegex = new Regex(@"^data\/(\S+)\/worldgen\/biome\/(\S+).json$", RegexOptions.Compiled);

        foreach (var fileName in fileNames)
        {
            Logger.Information("Loading biome tints data pack file \"" + fileName + "\"");

            // The share flags let the archive be read while another process has it open for
            // writing or deletion; an unreadable file or invalid zip is not caught here and ends
            // the whole load.
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var zipArchive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // Reset for each archive; it counts entries that contributed at least one tint,
                // not distinct keys.
                int count = 0;

                foreach (var entry in zipArchive.Entries)
                {
                    var match = datapackRegex.Match(entry.FullName);
                    if (match.Success == false)
                        continue;

                    using (var streamReader = new StreamReader(entry.Open(), Encoding.UTF8, false))
                    {
                        var json = streamReader.ReadToEnd();

                        JsonObject? rootNode;
                        JsonNode? effectsNode;
                        JsonObject? effectsObject;

                        try
                        {
                            // Comments are skipped and trailing commas allowed; a parse error, or
                            // a root that is not an object (AsObject throws), is logged by the
                            // catch below and only that entry is skipped.
                            rootNode = JsonNode.Parse(json, null, new()
                            {
                                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                                AllowTrailingCommas = true
                            })
                                ?.AsObject();
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning(ex, "Error loading JSON entry \"{entry}\" in data pack file \"{file}\"", entry.FullName, fileName);
                            continue;
                        }

                        if (rootNode == null)
                            continue;

                        if (rootNode.TryGetPropertyValue("effects", out effectsNode) == false)
                            continue;

                        effectsObject = effectsNode as JsonObject;
                        if (effectsObject == null)
                            continue;

                        try
                        {
                            // A colour is read only when its option is on and the property exists
                            // and is not JSON null; a non-integer value makes GetValue throw, so
                            // the catch drops the entry's other colours too.
                            var foliageColor = options.LoadFoliageTints && effectsObject.TryGetPropertyValue("foliage_color", out var foliageColorNode) && foliageColorNode != null ?
                                foliageColorNode!.GetValue<int>()
                                :
                                (int?)null;

                            var grassColor = options.LoadGrassTints && effectsObject.TryGetPropertyValue("grass_color", out var grassColorNode) && grassColorNode != null ?
                                grassColorNode!.GetValue<int>()
                                :
                                (int?)null;

                            var waterColor = options.LoadWaterTints && effectsObject.TryGetPropertyValue("water_color", out var waterColorNode) && waterColorNode != null ?
                                waterColorNode!.GetValue<int>()
                                :
                                (int?)null;

                            // Entries with no usable colour add no key.
                            if (foliageColor == null && grassColor == null && waterColor == null)
                                continue;

                            var key = match.Groups[1].Value + ":" + match.Groups[2].Value;

                            // Reusing the existing record lets a later pack change one tint while
                            // keeping the others.
                            if (biomeSettings.TryGetValue(key, out var settings) == false)
                                settings = new BiomeTints();

                            // X6 pads to at least six hex digits, so 4159204 becomes "#3F76E4".
                            if (foliageColor != null)
                                settings.FoliageTint = $"#{foliageColor:X6}";

                            if (grassColor != null)
                                settings.GrassTint = $"#{grassColor:X6}";

                            if (waterColor != null)
                                settings.WaterTint = $"#{waterColor:X6}";

                            count++;

                            // Writing back is needed when the record was created just above.
                            biomeSettings[key] = settings;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning(ex, "Error processing JSON entry \"{entry}\" in data pack file \"{file}\"", entry.FullName, fileName);
                            continue;
                        }
                    }
                }

                Logger.Information($"{count} biome tints");
            }
        }

        return biomeSettings;
    }
}

/// <summary>
/// Every tint kind is loaded unless switched off.
/// </summary>
public class DataPackBiomeSettingsLoaderOptions
{
    public bool LoadWaterTints { get; set; } = true;
    public bool LoadGrassTints { get; set; } = true;
    public bool LoadFoliageTints { get; set; } = true;
}
