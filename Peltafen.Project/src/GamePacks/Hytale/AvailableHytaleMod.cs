/*
 * Holds a mod manifest read from JSON, whose Id joins Group and Name with a colon, e.g. "g:n".
 */
using System.Text.Json.Serialization;
#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Hytale;

public class AvailableHytaleMod
{
    public string Id => $"{Group}:{Name}";
    
    public required string Name { get; init; }
    public required string Group { get; init; }
    public required string Version { get; init; }
    public bool? IncludesAssetPack { get; init; }
    
    /// <summary>
    /// Not read from JSON; the loader fills it with the archive path after deserializing.
    /// </summary>
    [JsonIgnore]
    public string FileName { get; set; }
}
