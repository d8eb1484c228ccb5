/*
 * Reads Forge's numeric block id to block name table from a level.dat root compound. It tries
 * three NBT layouts from newest to oldest and returns the first one found, or null when none is
 * present. Each Try method logs the path it used and builds the dictionary from compound entries,
 * taking V as the id and K as the name.
 */
using Serilog;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Extensions;

namespace Peltafen.Core.Tiles.Terrain.Db;

public static class ForgeMappingLoader
{
    public static Dictionary<int, string> GetForgeMapping(TagNodeCompound level)
    {
        // The order matters: the 1.11 registry path is checked before 1.8, and both before the
        // older FML/ItemData list.
        if (TryGetMapping1_11(level, out var mapping1_11))
            return mapping1_11;

        if (TryGetMapping1_8(level, out var mapping))
            return mapping;

        if (TryGetMapping1_7_10(level, out var mapping1_7_10))
            return mapping1_7_10;

        return null;
    }


    public static bool TryGetMapping1_7_10(TagNodeCompound level, out Dictionary<int, string> mapping)
    {
        // Forge stores mappings in level.dat/FML/ItemData
        var itemData = level.FindTag<TagNodeList>("FML/ItemData");
        if (itemData != null && itemData.Nodes.Count > 0)
        {
            Logger.Information($"Using Forge mappings from level.dat/FML/ItemData ({itemData.Nodes.Count} blocks found)");

            mapping = itemData.Nodes.Cast<TagNodeCompound>()
                .Where(n =>
                {
                    var name = n.Nodes["K"].GetAsString();
                    // Entries whose name does not start with (char)1 are dropped, and Substring(1)
                    // strips that marker from the kept names.
                    return name.Length > 0 && name[0] == (char)1; // block
                })
                .ToDictionary(c => c.GetAsInt("V"), c => c.GetAsString("K").Substring(1));
            return true;
        }

        mapping = null;
        return false;
    }

    public static bool TryGetMapping1_8(TagNodeCompound level, out Dictionary<int, string> mapping)
    {
        // Forge stores mappings in level.dat/FML/Registries/fml:blocks/ids
        if (level.FindTag<TagNodeList>("FML/Registries/fml:blocks/ids") is { } blockIds && blockIds.ItemType == TagType.Compound)
        {
            Logger.Information($"Using Forge mappings from level.dat/FML/Registries/fml:blocks/ids ({blockIds.Nodes.Count} blocks found)");

            mapping = blockIds.Nodes.Cast<TagNodeCompound>().ToDictionary(n => n.GetAsInt("V"), n 
                => n.GetAsString("K"));
            return true;
        }

        mapping = null;
        return false;
    }

    public static bool TryGetMapping1_11(TagNodeCompound level, out Dictionary<int, string> mapping)
    {
        // Forge stores mappings in level.dat/FML/Registries/minecraft:blocks/ids
        if (level.FindTag<TagNodeList>("FML/Registries/minecraft:blocks/ids") is { } blockIds && blockIds.ItemType == TagType.Compound)
        {
            Logger.Information($"Using Forge mappings from level.dat/FML/Registries/minecraft:blocks/ids ({blockIds.Nodes.Count} blocks found)");

            mapping = blockIds.Nodes.Cast<TagNodeCompound>().ToDictionary(n => n.GetAsInt("V"), n 
                => n.GetAsString("K"));
            return true;
        }

        mapping = null;
        return false;
    }

    /// <summary>
    /// A shared static logger whose source context is set to "Forge".
    /// </summary>
    public static ILogger Logger = Log.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Forge");
}
