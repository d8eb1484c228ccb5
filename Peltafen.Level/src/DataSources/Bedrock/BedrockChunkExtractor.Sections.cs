using Peltafen.Geometry;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.DataSources.Bedrock;

public partial class BedrockChunkExtractor
{
    /// <summary>
    /// Reads a sub chunk record: version 1 holds one block storage, versions 8 and 9 a storage count
    /// (9 also the sub chunk y) and the storages; the first one holds the blocks, the others (water) are skipped.
    /// Older versions (legacy block ids) give null.
    /// </summary>
    private FlattenedSectionData? LoadSectionBlocks(ReadOnlyMemory<byte> data)
    {
        // At least a version byte and one more byte are needed before anything can be read.
        if (data.Length < 2)
            return null;

        var version = data.Span[0];
        int offset;
        int storageCount;
        switch (version)
        {
            case 1:
                storageCount = 1;
                offset = 1;
                break;
            case 8:
                // Byte 1 is the storage count; the blocks always come from the first storage.
                storageCount = data.Span[1];
                offset = 2;
                break;
            case 9:
                storageCount = data.Span[1];
                // Version 9 stores the sub chunk y in byte 2, so storage data starts one byte
                // later than in version 8.
                offset = 3;
                break;
            default:
                return null;
        }

        // A record that declares no storages holds no blocks.
        if (storageCount == 0)
            return null;

        var section = FlattenedSectionData.Create(WorldMetrics.Minecraft);
        // The consumed length is discarded because the storages after the first are never read.
        LoadSectionBlockStorage(section, data.Slice(offset), out _);
        return section;
    }
}
