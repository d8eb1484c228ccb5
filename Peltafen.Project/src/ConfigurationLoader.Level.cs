/*
 * Reads the level-related config files for a world type. Text files go through ReadConfigLines,
 * which yields trimmed, numbered lines without blanks or comments, and SplitKeyValue splits
 * key-value lines at the first '='. Lines that fail to parse are logged as warnings and skipped,
 * so they do not stop the load. Block tags can also come from JS stylesheet scripts, whose tag
 * entries become the same TagDefinition records. In every dictionary built here, a later line for
 * the same key overwrites an earlier one.
 */
using System.Globalization;
using DynamicModel.Idm;
using Serilog;
using Peltafen.Config;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Stylesheets;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;

namespace Peltafen.Project;

// The loaders the level engine calls (LevelEngineFactory): tags, default block states, biome and block numbers.
public static partial class ConfigurationLoader
{
    /// <summary>config/*.defaultblockstates[.type].txt: one block state a line, "minecraft:oak_log[axis=y]".</summary>
    public static Dictionary<string, string> LoadTxtDefaultBlockStates(WorldType worldType, ILogger logger)
    {
        var result = new Dictionary<string, string>();
        foreach (var (_, _, line) in ReadConfigLines("defaultblockstates", worldType, logger))
        {
            var i = line.IndexOf('[');
            // The key is the block name before '[', so "minecraft:oak_log[axis=y]" is stored under
            // "minecraft:oak_log" with the whole line as its value.
            result[(i < 0 ? line : line[..i]).Trim()] = line;
        }

        logger.Information("{count} default block states", result.Count);
        return result;
    }

    /// <summary>config/*.blocktags[.type].js: stylesheet scripts whose Select(...).Tag(...) / BlockTag(...) calls define block tags.</summary>
    public static IEnumerable<TagDefinition> LoadJsBlockTags(WorldType worldType, IFactory factory, ILogger logger)
    {
        var result = new List<TagDefinition>();
        foreach (var (fileName, stream) in ConfigFileEnumerator.EnumerateFiles("blocktags", worldType.GetConfigPostfixes(), [".js"]))
        {
            using var reader = new StreamReader(stream);
            logger.Information("Loading JS block tags from {fileName}", fileName);
            // Each script gets its own debug info, so the tags it yields point back into that
            // file.
            var debugInfo = new StylesheetDebugInfo();
            var (stylesheet, _) = new JsStylesheetLoader(factory, logger, debugInfo).Load(reader.ReadToEnd(), fileName);
            result.AddRange(LoadStylesheetTags(stylesheet.Tags ?? [], debugInfo));
        }

        return result;
    }

    /// <summary>config/*.blocktags[.type].txt: "#tag = selector" a line ("-#tag = selector" takes the tag away again).</summary>
    public static IEnumerable<TagDefinition> LoadTxtBlockTags(WorldType worldType, ILogger logger)
    {
        var result = new List<TagDefinition>();
        foreach (var (fileName, lineNumber, line) in ReadConfigLines("blocktags", worldType, logger))
        {
            if (SplitKeyValue(line, logger, lineNumber) is not (var name, var selector))
                continue;
            // The tag name is kept as written, including a leading '#' or "-#".
            result.Add(new TagDefinition { Name = name, Selector = selector, DebugInfo = $"{fileName}:{lineNumber}" });
        }

        logger.Information("{count} block tags", result.Count);
        return result;
    }

    public static IEnumerable<TagDefinition> LoadStylesheetTags(IEnumerable<IStylesheetTag> tags, StylesheetDebugInfo? debugInfo)
    {
        foreach (var tag in tags)
        {
            if (string.IsNullOrWhiteSpace(tag.Selector) || string.IsNullOrWhiteSpace(tag.Tags))
                continue;
            // Source info is attached only when debug info is given and has recorded this tag.
            var source = debugInfo?.Tags.TryGetValue(tag, out var info) == true ? info : null;
            // A comma-separated tag list gives one definition per name, all with the same
            // selector. Because this is an iterator, nothing runs until it is enumerated.
            foreach (var name in tag.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                yield return new TagDefinition { Name = name, Selector = tag.Selector, DebugInfo = source };
        }
    }

    /// <summary>config/*.{fileNameBase}[.type].txt: "number = biome name" a line (biomenumbers, cubiomesids).</summary>
    public static Dictionary<int, string> LoadBiomeNumberMaps(WorldType worldType, string fileNameBase, ILogger logger)
    {
        var result = new Dictionary<int, string>();
        foreach (var (_, lineNumber, line) in ReadConfigLines(fileNameBase, worldType, logger))
        {
            if (SplitKeyValue(line, logger, lineNumber) is not (var number, var name))
                continue;
            if (int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                result[n] = name;
            else
                logger.Warning("Error parsing line {lineNumber}: '{number}' is not a number.", lineNumber, number);
        }

        logger.Information("{count} {name}", result.Count, fileNameBase);
        return result;
    }

    /// <summary>config/*.blocknumbers[.type].txt (worlds before 1.13): "id = block name" and "id:data = block name".</summary>
    public static (Dictionary<int, string> BlockNumbers, Dictionary<(string BlockStateId, int Data), string> BlockData) LoadBlockNumberMaps(
        WorldType worldType,
        ILogger logger)
    {
        var numbers = new Dictionary<int, string>();
        var data = new List<(int Number, int Data, string Name)>();
        foreach (var (_, lineNumber, line) in ReadConfigLines("blocknumbers", worldType, logger))
        {
            if (SplitKeyValue(line, logger, lineNumber) is not (var key, var name))
                continue;
            // "35:14" splits into block number 35 and data value 14; a key without ':' is a plain
            // block number.
            var parts = key.Split(':');
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                logger.Warning("Error parsing line {lineNumber}: '{key}' is not a block number.", lineNumber, key);
            else if (parts.Length == 1)
                numbers[number] = name;
            else if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) && d is >= 0 and < 16)
                data.Add((number, d, name));
            else
                logger.Warning("Error parsing line {lineNumber}: '{key}' has no data value 0-15.", lineNumber, key);
        }

        // Data lines are resolved only after all lines are read, so an "id:data" line may come
        // before its "id" line. Data for a number with no plain line is dropped without a warning.
        var blockData = new Dictionary<(string BlockStateId, int Data), string>();
        foreach (var (number, d, name) in data)
        {
            if (numbers.TryGetValue(number, out var blockStateId))
                blockData[(blockStateId, d)] = name;
        }

        logger.Information("{count} block numbers, {dataCount} block data values", numbers.Count, blockData.Count);
        return (numbers, blockData);
    }

    /// <summary>The block numbers a Forge world keeps in its level.dat (FML registries); empty for other worlds.</summary>
    public static IReadOnlyDictionary<int, string> LoadForgeNumberMaps(IWorld world, ILogger logger)
    {
        // When there is no level.dat NBT, or the mapping comes back null, an empty map is
        // returned.
        var mapping = world.LevelDatNbt is { } levelDat ? ForgeMappingLoader.GetForgeMapping(levelDat) : null;
        if (mapping != null)
            logger.Information("{count} Forge block numbers", mapping.Count);
        return mapping ?? new Dictionary<int, string>();
    }

    private static IEnumerable<(string FileName, int LineNumber, string Line)> ReadConfigLines(string fileNameBase, WorldType worldType, ILogger logger)
    {
        foreach (var (fileName, stream) in ConfigFileEnumerator.EnumerateFiles(fileNameBase, worldType.GetConfigPostfixes(), [".txt"]))
        {
            // The reader, and with it the file's stream, is disposed when this file's lines are
            // used up or when the caller stops enumerating early.
            using var reader = new StreamReader(stream);
            logger.Information("Loading {name} from {fileName}", fileNameBase, fileName);
            var lineNumber = 0;
            while (reader.ReadLine()?.Trim() is { } line)
            {
                // The count goes up before the skip checks, so logged numbers match the file's own
                // lines.
                lineNumber++;
                // && binds tighter than ||, so a '#' line is dropped only when it has no '='; this
                // keeps "#tag = selector" lines.
                if (line.Length == 0 || line.StartsWith("//") || line.StartsWith('#') && !line.Contains('='))
                    continue;
                yield return (fileName, lineNumber, line);
            }
        }
    }

    private static (string Key, string Value)? SplitKeyValue(string line, ILogger logger, int lineNumber)
    {
        var i = line.IndexOf('=');
        // Rejects a missing '=', an empty key and an empty value; because the line is trimmed,
        // both parts returned are non-empty. Example: "12 = plains" gives ("12", "plains"), while
        // "12 =" is rejected.
        if (i <= 0 || i == line.Length - 1)
        {
            logger.Warning("Error parsing line {lineNumber}: '=' not found.", lineNumber);
            return null;
        }

        return (line[..i].Trim(), line[(i + 1)..].Trim());
    }
}
