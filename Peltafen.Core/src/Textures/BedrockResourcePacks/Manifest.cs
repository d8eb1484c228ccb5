/*
 * Models a pack manifest.json. The texture source reads only the module types, to tell resource
 * packs apart from other packs.
 */
using JetBrains.Annotations;
using Peltafen.Core.Render.Terrain;

namespace Peltafen.Core.Textures.BedrockResourcePacks;

public class Manifest
{
    public int FormatVersion { get; set; }
    public ManifestHeader Header { get; set; }
    public IList<ManifestModule> Modules { get; set; }
}

public class ManifestHeader
{
    public string Description { get; set; }
    public string Name { get; set; }
    public string Uuid { get; set; }
    public IList<int> Version { get; set; }
    public IList<int> MinEngineVersion { get; set; }
}

public class ManifestModule
{
    public string Description { get; set; }
    /// <summary>
    /// Null when the module omits a type, and such a module never counts as a resource module.
    /// </summary>
    public ManifestModuleType? Type { get; set; }
    public string Uuid { get; set; }
    public IList<int> Version { get; set; }
}
