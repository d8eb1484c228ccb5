namespace Peltafen.Core.Tiles;

public class TileMetadata
{
    public string? SourceVersionHash { get; set; }
    public string? VersionHash { get; set; }
}
