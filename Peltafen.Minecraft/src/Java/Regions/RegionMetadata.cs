namespace Peltafen.Minecraft.FileFormats.Java;

/// <summary>
/// File facts of a region file: last write time, size and a hash that changes with the write time.
/// </summary>
public class RegionMetadata
{
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// FileSize is stored as an int. Hash depends only on Timestamp.
    /// </summary>
    public int FileSize { get; set; }
    public string Hash { get; set; }
}
