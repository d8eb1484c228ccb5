/*
 * Mutable ITileMetadata holding two optional hash strings, null until set.
 */
namespace Peltafen.Core.Tiles;

public class TileMetadata : ITileMetadata
{
    public string? SourceVersionHash { get; set; }
    public string? VersionHash { get; set; }
}
