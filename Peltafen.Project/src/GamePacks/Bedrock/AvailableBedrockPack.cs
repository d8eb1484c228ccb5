/*
 * Pairs a found Bedrock pack's manifest with its file or directory name, zip flag and optional
 * root path.
 */
using Peltafen.Project.GamePacks.Bedrock.Model;

namespace Peltafen.Project.GamePacks.Bedrock;

public class AvailableBedrockPack
{
    public required Manifest Manifest { get; set; }
    public required string FileOrDirectoryName { get; set; }
    public required bool IsZip { get; set; }
    public string? RootPath { get; set; }
}
