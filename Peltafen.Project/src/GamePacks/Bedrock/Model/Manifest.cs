/*
 * Models a pack manifest: format number, header and modules, plus derived flags. Vanilla status
 * comes from comparing the header UUID with two fixed constants. Pack kind comes from the module
 * types.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Peltafen.Level.DataSources.Bedrock;

namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class Manifest
{
    public int FormatVersion { get; set; }
    public ManifestHeader? Header { get; set; }
    public IList<ManifestModule>? Modules { get; set; }

    public const string VanillaResourcePackUuid = "66c6e9a8-3093-462a-9c36-dbb052165822";
    public const string VanillaBehaviorPackUuid = "ee649bcf-256c-4013-9068-6a802b89d756";

    /// <summary>
    /// The string comparison is ordinal and case-sensitive, so a UUID that differs only in letter
    /// case does not match. A null Header gives false.
    /// </summary>
    public bool IsVanillaResourcePack => Header?.Uuid == VanillaResourcePackUuid;

    public bool IsVanillaBehaviorPack => Header?.Uuid == VanillaBehaviorPackUuid;

    public bool IsVanilla => IsVanillaBehaviorPack || IsVanillaResourcePack;

    public bool IsResourcePack => Modules?.Any(m => m.Type == "resources") == true;

    /// <summary>
    /// A manifest with a resources module and any other module counts as both a resource pack and a
    /// behavior pack. A module with a null Type also counts as behavior. With null or empty
    /// Modules, it is neither.
    /// </summary>
    public bool IsBehaviorPack => Modules?.Any(m => m.Type != "resources") == true;
}

public class ManifestHeader
{
    public string? Description { get; set; }
    public string? Name { get; set; }
    public string? Uuid { get; set; }
    [JsonConverter(typeof(VersionConverter))] 
    public string? Version { get; set; }
    [JsonConverter(typeof(VersionConverter))] 
    public string? MinEngineVersion { get; set; }
}

public static class ManifestModuleType
{
    public static string Resources = "resources";
    public static string Data = "data";
}

public class ManifestModule
{
    public string? Description { get; set; }
    public string? Type { get; set; }
    public string? Uuid { get; set; }
    [JsonConverter(typeof(VersionConverter))] 
    public string? Version { get; set; }
}
