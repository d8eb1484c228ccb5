/*
 * Supplies named block filters and their display labels for one world type. Hytale worlds get
 * their own set, and every other world type gets the Minecraft set. Filters maps a key to a
 * selector string of one or more comma-separated tags, and DisplayNames maps the same keys to
 * labels. In both sets the two dictionaries share exactly the same keys. Both are built once in
 * the constructor and exposed read-only.
 */
using System.Collections.ObjectModel;
using Peltafen.Level.DataSources;

namespace Peltafen.Project;

public class PredefinedFilters
{
    public PredefinedFilters(WorldType worldType)
    {
        // Only Hytale is checked, so any other WorldType value falls through to the Minecraft
        // filters.
        if (worldType == WorldType.Hytale)
        {
            Filters = new ReadOnlyDictionary<string, string>(CreateHytaleFilters());
            DisplayNames = new ReadOnlyDictionary<string, string>(CreateHytaleDisplayNames());
        }
        else
        {
            Filters = new ReadOnlyDictionary<string, string>(CreateMinecraftFilters());
            DisplayNames = new ReadOnlyDictionary<string, string>(CreateMinecraftDisplayNames());
        }
    }

    /// <summary>
    /// A single filter can join several tags with commas, as Seagrass does with seagrass and kelp.
    /// Each key here needs a matching entry in CreateMinecraftDisplayNames.
    /// </summary>
    private IDictionary<string, string> CreateMinecraftFilters()
    {
        return new Dictionary<string, string>
        {
            { "Seagrass", "#seagrass,#kelp" },
            { "Grass", "#grass" },
            { "Flowers", "#flower" },
            { "Vine", "#vine" },
            { "Leaves", "#leaves" },
            { "TreeLogs", "#log" },
            { "Flora", "#flora" },
            { "Water", "#water" },
            { "Lava", "#lava" },
            { "Snow", "#snow" },
            { "Ice", "#ice" },
            { "Artificial", "#artificial" },
            { "Natural", "#natural" },
            { "Torch", "#torch" },
            { "Ores", "#ore" },
            { "Technical", "#technical" },
        };
    }

    /// <summary>
    /// Keys differ from the Minecraft set: ore is "Ore" here but "Ores" there, and branches, roots,
    /// rubble and bush appear only here. A lookup by key must therefore use the current world's
    /// keys.
    /// </summary>
    private IDictionary<string, string> CreateHytaleFilters()
    {
        return new Dictionary<string, string>
        {
            { "Water", "#water" },
            { "Lava", "#lava" },
            { "Ice", "#ice" },
            { "Snow", "#snow" },
            { "Plants", "#plant" },
            { "Grass", "#grass" },
            { "Bush", "#bush" },
            { "TreeLogs", "#log" },
            { "TreeBranches", "#branch" },
            { "TreeRoots", "#roots" },
            { "Leaves", "#leaves" },
            { "Ore", "#ore" },
            { "Rubble", "#rubble" },
            { "Artificial", "#artificial" },
            { "Natural", "#natural" },
        };
    }

    /// <summary>
    /// Must hold the same keys as CreateHytaleFilters, so every filter has a label to show.
    /// </summary>
    private IDictionary<string, string> CreateHytaleDisplayNames()
    {
        return new Dictionary<string, string>
        {
            { "Water", "Water" },
            { "Lava", "Lava" },
            { "Ice", "Ice" },
            { "Snow", "Snow" },
            { "Plants", "Plants" },
            { "Grass", "Grass" },
            { "Bush", "Bush" },
            { "TreeLogs", "Tree logs" },
            { "TreeBranches", "Tree branches" },
            { "TreeRoots", "Tree roots" },
            { "Leaves", "Tree leaves" },
            { "Ore", "Ore" },
            { "Rubble", "Rubble" },
            { "Artificial", "Artificial" },
            { "Natural", "Natural" },
        };
    }

    /// <summary>
    /// Must hold the same keys as CreateMinecraftFilters; the entries are listed in a different
    /// order.
    /// </summary>
    private IDictionary<string, string> CreateMinecraftDisplayNames()
    {
        return new Dictionary<string, string>
        {
            { "Water", "Water" },
            { "Lava", "Lava" },
            { "Snow", "Snow" },
            { "Ice", "Ice" },
            { "Grass", "Grass" },
            { "Flowers", "Flowers" },
            { "TreeLogs", "Tree logs" },
            { "Leaves", "Leaves" },
            { "Vine", "Vine" },
            { "Seagrass", "Seagras and kelp" },
            { "Flora", "Flora" },
            { "Natural", "Natural" },
            { "Torch", "Torch" },
            { "Ores", "Ores" },
            { "Artificial", "Artificial" },
            { "Technical", "Technical (barrier, command, etc)" },
        };
    }

    /// <summary>
    /// Keyed the same way as Filters; the values are the text shown to users.
    /// </summary>
    public IReadOnlyDictionary<string, string> DisplayNames { get; }

    /// <summary>
    /// Values are selector strings such as "#seagrass,#kelp", built from tags.
    /// </summary>
    public IReadOnlyDictionary<string, string> Filters { get; }
}
