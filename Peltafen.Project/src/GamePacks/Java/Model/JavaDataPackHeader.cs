/*
 * Holds optional id, name, version and description strings describing a pack; any of them may be
 * null.
 */
using Peltafen.Project.GamePacks.Hytale;

#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackHeader
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? Description { get; set; }
}
