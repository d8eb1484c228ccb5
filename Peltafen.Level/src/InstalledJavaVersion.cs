/*
 * Immutable description of one installed version taken from the manifest, plus its jar path.
 */
namespace Peltafen.Level;

public class InstalledJavaVersion
{
    public required string Id { get; init; }
    public required string Type { get; init; }
    public required DateTime ReleaseTimeUtc { get; init; }
    public required string MinecraftJarFileName { get; init; }
}
