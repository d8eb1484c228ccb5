/*
 * Plain records for an available datapack, an available mod with optional sub-file names, and a
 * mod id/version reference.
 */
namespace Peltafen.Project.GamePacks.Java;

public class AvailableDatapack
{
    public required string Id { get; set; }
    public required string FileName { get; set; }
}

public class AvailableMod
{
    public required string Id { get; set; }
    public required string Version { get; set; }
    public required string FileName { get; set; }
    public string[]? SubFileName { get; set; } = null;
}

public class ForgeModReference
{
    public required string ModId { get; set; }
    public required string ModVersion { get; set; }
}
