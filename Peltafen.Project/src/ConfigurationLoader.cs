/*
 * Reads stylesheet, biome color, biome tint, color and block style configuration from the files
 * ConfigFileEnumerator yields for the world type's postfixes and the current conditionals. It
 * turns them into stylesheet objects or fills collections owned by the caller. The JS loader
 * passes each file's text to JsStylesheetLoader, while the text loaders parse key=value lines and
 * skip blanks and comments. LoadJsStylesheets can add if-<setting> entries to the conditionals
 * collection, so later loaders given that same collection receive them. LoadStylesheetBiomeTints
 * works on the stylesheet list that LoadJsStylesheets fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DynamicModel.Idm;
using Serilog;
using Peltafen.Config;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Core.Stylesheets;
using Peltafen.Core.Stylesheets.Builder;
using Peltafen.Level.DataSources;
using Peltafen.Project.JsLoader;
using Peltafen.Project.JsLoader.Builder;

namespace Peltafen.Project;

public static partial class ConfigurationLoader
{
    public static void LoadJsStylesheets(
        IFactory factory,
        WorldType worldType,
        List<IStylesheet> stylesheets,
        List<StylesheetSetting> stylesheetSettings,
        StylesheetBuilderOptions stylesheetBuilderOptions,
        ICollection<string> conditionals,
        ILogger logger
    )
    {
        // Tags every log entry from this method with the loader's class name as its source
        // context.
        logger = logger.ForContext("SourceContext", nameof(ConfigurationLoader));

        logger.Information("Loading JS stylesheets from config/stylesheet.js");

        var conditionalFiles = ConfigFileEnumerator.EnumerateFiles("stylesheet", worldType.GetConfigPostfixes(), [".js"], conditionals);
        foreach (var (fileName, stream) in conditionalFiles)
        {
            using var reader = new StreamReader(stream);
            logger.Information("Loading JS stylesheet from {fileName}", fileName);

            // A new debug info object and loader are built for each file, so only the shared
            // builder options carry over from one file to the next.
            var loaderDebugInfo = new StylesheetDebugInfo();

            var loader = new JsStylesheetLoader(factory, logger, loaderDebugInfo)
                { StylesheetBuilderOptions = stylesheetBuilderOptions };

            var (stylesheet, settings) = loader.Load(reader.ReadToEnd(), fileName);

            logger.Information(
                "{count} styles, {tags} tags, {colors} colors, {curves} curves, {gradients} gradients, {tints} biome tints, {settings} settings",
                stylesheet.Styles.Count,
                stylesheet.Tags.Count,
                stylesheet.Colors.Count,
                stylesheet.Curves.Count,
                stylesheet.Gradients.Count,
                stylesheet.BiomeTints.Count,
                settings.Count
            );

            var directoryPath = Path.GetDirectoryName(fileName);

            // For each boolean setting whose value in the builder options is true, a conditional
            // named if-<id> is added in the stylesheet's own directory; for example, setting
            // 'snow' true for 'dir/stylesheet.js' adds 'dir/if-snow'. When the file name has no
            // directory, the bare if-<id> is added. Settings missing from SettingsValues, or set
            // to false, add nothing.
            foreach (var setting in settings.OfType<BooleanStylesheetSetting>())
            {
                if (stylesheetBuilderOptions.SettingsValues.TryGetValue(setting.Id, out var value))
                    if (value is true)
                        conditionals.Add(directoryPath == null ? $"if-{setting.Id}" : Path.Combine(directoryPath, $"if-{setting.Id}"));
            }

            // Settings and stylesheets are appended in file order, so entries from later files
            // follow earlier ones in both lists.
            stylesheetSettings.AddRange(settings);
            stylesheets.Add(stylesheet);
        }
    }

    public static void LoadStylesheetBiomeTints(
        List<IStylesheet> stylesheets,
        Dictionary<string, TerrainRendererBiomeTints> biomeTints
    )
    {
        // Stylesheets are walked in list order, so for a biome named in several of them, each
        // non-null tint from a later stylesheet overwrites the earlier one, and a null tint keeps
        // it.
        foreach (var stylesheet in stylesheets)
        {
            foreach (var item in stylesheet.BiomeTints)
            {
                var tints = new TerrainRendererBiomeTints();
                tints.Grass = StylesheetCompilationContext.ParseColor(item.GrassTint);
                tints.Foliage = StylesheetCompilationContext.ParseColor(item.FoliageTint);
                tints.Water = StylesheetCompilationContext.ParseColor(item.WaterTint);
                // An existing entry, including one the caller put in before, is changed in place
                // rather than replaced, so the TerrainRendererBiomeTints object already in the
                // dictionary is the one that changes.
                if (biomeTints.TryGetValue(item.BiomeName, out var existingTints))
                {
                    existingTints.Foliage = tints.Foliage ?? existingTints.Foliage;
                    existingTints.Grass = tints.Grass ?? existingTints.Grass;
                    existingTints.Water = tints.Water ?? existingTints.Water;
                }
                else biomeTints.Add(item.BiomeName, tints);
            }
        }
    }

    public static void LoadTextBiomeColors(
        IFactory factory,
        WorldType worldType,
        Dictionary<string, string> biomeColors,
        ICollection<string> conditionals,
        ILogger logger
    )
    {
        logger = logger.ForContext("SourceContext", nameof(ConfigurationLoader));

        logger.Information("Loading biome colors from config/biomecolors.txt");

        var conditionalFiles = ConfigFileEnumerator.EnumerateFiles("biomecolors", worldType.GetConfigPostfixes(), [".txt"], conditionals);
        foreach (var (fileName, stream) in conditionalFiles)
        {
            using var reader = new StreamReader(stream);
            logger.Information("Loading biome colors from {fileName}", fileName);

            // Lines are trimmed before the checks, so indented comments are skipped too.
            // lineNumber counts every line read, including blank and comment lines, so warnings
            // point at the real line in the file.
            var lineNumber = 0;
            var count = 0;
            while (reader.ReadLine()?.Trim() is { } line)
            {
                lineNumber++;
                if (string.IsNullOrEmpty(line)) continue;
                if (line.StartsWith("//")) continue;
                if (line.StartsWith("#")) continue;

                // A line must split into exactly two non-empty parts: 'a=b' passes, while 'a=',
                // '=b', 'a=b=c' or a line with no '=' is skipped with a warning.
                var keyValue = line.Split('=', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (keyValue.Length != 2)
                {
                    logger.Warning($"Error parsing line {lineNumber}: '=' not found.");
                    continue;
                }

                var pattern = keyValue[0];
                var color = keyValue[1];

                count++;
                // Assigning by key lets a later line or file replace the color for the same
                // pattern, while count still includes every accepted line, duplicates too.
                biomeColors[pattern] = color;
            }

            logger.Information($"{count} biome colors");
        }
    }

    public static void LoadTextBiomeTints(
        WorldType worldType,
        Dictionary<string, TerrainRendererBiomeTints> biomeTints,
        ICollection<string> conditionals,
        ILogger logger
    )
    {
        logger = logger.ForContext("SourceContext", nameof(ConfigurationLoader));

        logger.Information("Loading biome tints from config/biometints.txt");

        var conditionalFiles = ConfigFileEnumerator.EnumerateFiles("biometints", worldType.GetConfigPostfixes(), [".txt"], conditionals);
        foreach (var (fileName, stream) in conditionalFiles)
        {
            using var reader = new StreamReader(stream);
            logger.Information("Loading biome tints from {fileName}", fileName);

            var lineNumber = 0;
            var count = 0;
            while (reader.ReadLine()?.Trim() is { } line)
            {
                lineNumber++;
                if (string.IsNullOrEmpty(line)) continue;
                if (line.StartsWith("//")) continue;
                if (line.StartsWith("#")) continue;

                var keyValue = line.Split('=', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (keyValue.Length != 2)
                {
                    logger.Warning($"Error parsing line {lineNumber}: '=' not found.");
                    continue;
                }

                var pattern = keyValue[0];
                // The value holds up to three comma-separated tints in the order grass, foliage,
                // water. Empty parts are kept so each tint stays in its position; for example,
                // 'plains=#80b050,,#3f76e4' sets grass and water and leaves foliage null. Parts
                // after the third are ignored.
                var colorParts = keyValue[1].Split(',', StringSplitOptions.TrimEntries);
                if (colorParts.Length == 0) continue;

                var tints = new TerrainRendererBiomeTints();
                if (IsTint(colorParts[0])) tints.Grass = StylesheetCompilationContext.ParseColor(colorParts[0]);
                if (colorParts.Length > 1 && IsTint(colorParts[1])) tints.Foliage = StylesheetCompilationContext.ParseColor(colorParts[1]);
                if (colorParts.Length > 2 && IsTint(colorParts[2])) tints.Water = StylesheetCompilationContext.ParseColor(colorParts[2]);

                count++;
                // Only the channels set on this line overwrite an existing entry, so 'x=,#112233'
                // after 'x=#aabbcc' keeps grass #aabbcc and adds foliage #112233.
                if (biomeTints.TryGetValue(pattern, out var existingTints))
                {
                    existingTints.Foliage = tints.Foliage ?? existingTints.Foliage;
                    existingTints.Grass = tints.Grass ?? existingTints.Grass;
                    existingTints.Water = tints.Water ?? existingTints.Water;
                }
                else biomeTints.Add(pattern, tints);
            }

            logger.Information($"{count} biome tints");
        }
    }

    private static bool IsTint(string tint)
    {
        // an empty value or a lone hash character means no tint
        if (tint.Length == 0) return false;
        if (tint == "#") return false;
        // Any other text counts as a tint and goes to ParseColor without further checks.
        return true;
    }

    /// <summary>
    /// This is an iterator, so nothing is read until the result is enumerated. Each file yields one
    /// stylesheet, and its reader stays open until the consumer moves on to the next item or stops.
    /// </summary>
    public static IEnumerable<IStylesheet> LoadTextColors(
        IFactory factory,
        WorldType worldType,
        ICollection<string> conditionals,
        ILogger logger
    )
    {
        logger = logger.ForContext("SourceContext", nameof(ConfigurationLoader));

        logger.Information("Loading colors from config/colors.txt");

        var conditionalFiles = ConfigFileEnumerator.EnumerateFiles("colors", worldType.GetConfigPostfixes(), [".txt"], conditionals);
        foreach (var (fileName, stream) in conditionalFiles)
        {
            using var reader = new StreamReader(stream);
            logger.Information("Loading colors from {fileName}", fileName);

            var stylesheet = factory.Create<IStylesheet>();
            var lineNumber = 0;
            while (reader.ReadLine()?.Trim() is { } line)
            {
                lineNumber++;
                if (string.IsNullOrEmpty(line)) continue;
                // Only '//' comments are skipped here, so a line starting with '#' goes through
                // the name=value parse like any other line.
                if (line.StartsWith("//")) continue;

                var keyValue = line.Split('=', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (keyValue.Length != 2)
                {
                    logger.Warning("Error parsing line {lineNumber}: '=' not found.", lineNumber);
                    continue;
                }

                var name = keyValue[0];
                var color = keyValue[1];

                var styles = factory.Create<IStylesheetColor>();
                styles.Id = name;
                styles.Value = color;

                // Every accepted line adds a new color entry, so a name repeated in one file
                // appears twice in Colors.
                stylesheet.Colors.Add(styles);
            }

            logger.Information("{count} colors", stylesheet.Colors.Count);
            yield return stylesheet;
        }
    }

    /// <summary>
    /// This iterator works like LoadTextColors: nothing is read until the result is enumerated, and
    /// each file yields one stylesheet holding its block styles.
    /// </summary>
    public static IEnumerable<IStylesheet> LoadTextStyles(
        IFactory factory,
        WorldType worldType,
        ICollection<string> conditionals,
        ILogger logger
    )
    {
        logger = logger.ForContext("SourceContext", nameof(ConfigurationLoader));

        logger.Information("Loading block styles from config/blockstyles.txt");

        var conditionalFiles = ConfigFileEnumerator.EnumerateFiles("blockstyles", worldType.GetConfigPostfixes(), [".txt"], conditionals);
        foreach (var (fileName, stream) in conditionalFiles)
        {
            using var reader = new StreamReader(stream);
            logger.Information("Loading block styles from {fileName}", fileName);

            var stylesheet = factory.Create<IStylesheet>();
            var lineNumber = 0;
            while (reader.ReadLine()?.Trim() is { } line)
            {
                lineNumber++;
                if (string.IsNullOrEmpty(line)) continue;
                if (line.StartsWith("//")) continue;

                var keyValue = line.Split('=', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (keyValue.Length != 2)
                {
                    logger.Warning("Error parsing line {lineNumber}: '=' not found.", lineNumber);
                    continue;
                }

                var pattern = keyValue[0];
                var color = keyValue[1];
                string? biome = null;

                // A key of the form biome/pattern limits the style to that biome, so
                // 'swamp/minecraft:water = $water' gives Biome 'swamp' and selector
                // 'minecraft:water'. A key with any other number of '/'-separated parts is used
                // whole as the selector, with no biome.
                var biomeAndPattern = pattern.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (biomeAndPattern.Length == 2)
                {
                    biome = biomeAndPattern[0];
                    pattern = biomeAndPattern[1];
                }

                var styles = factory.Create<IStyle>();
                styles.Selector = pattern;

                // The values $foliage, $grass and $water turn on the matching tint flag and set no
                // Color, leaving the other flags as the factory made them. Any other value is
                // stored as Color with all three flags cleared.
                if (color == "$foliage")
                {
                    styles.UseBiomeFoliageTint = true;
                }
                else if (color == "$grass")
                {
                    styles.UseBiomeGrassTint = true;
                }
                else if (color == "$water")
                {
                    styles.UseBiomeWaterTint = true;
                }
                else
                {
                    styles.UseBiomeFoliageTint = false;
                    styles.UseBiomeGrassTint = false;
                    styles.UseBiomeWaterTint = false;
                    styles.Color = color;
                }

                styles.Biome = biome;
                styles.ColorByElevation = "!";
                styles.ColorByDepth = "!";

                stylesheet.Styles.Add(styles);
            }

            logger.Information("{count} block styles", stylesheet.Styles.Count);
            yield return stylesheet;
        }
    }
}
