/*
 * Named values for single-byte tags: ChunkKeyType for record kinds stored per chunk, and
 * ManifestTagType for fields of manifest records.
 */
namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public enum ChunkKeyType
{
    BiomeState = 53,
    LegacyTerrain = 48,
    BlockEntity = 49,
    Entity = 50,
    BlockExtraData = 52,
    BorderBlocks = 56,
    Checksums = 59,
    Data2D = 45,
    Data2DLegacy = 46,
    Data3D = 43,
    FinalizedState = 54,
    HardCodedSpawnAreas = 57,
    PendingTicks = 51,
    RandomTicks = 58,
    Section = 47,
    Version = 44,
    VersionLegacy = 118,
    /// <summary>
    /// These two aliases share values with Section and Data3D, so turning either value into a name
    /// may give either name.
    /// </summary>
    SubChunkBlocks = Section,
    SubChunkBiomes = Data3D
}

public enum ManifestTagType
{
    Comparator = 1,
    LogNumber = 2,
    NextFileNumber = 3,
    LastSequence = 4,
    CompactPointer = 5,
    DeletedFile = 6,
    NewFile = 7,
    PrevLogNumber = 9
}
