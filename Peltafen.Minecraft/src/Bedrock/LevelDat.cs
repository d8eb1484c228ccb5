using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDat;

/// <summary>
/// A Bedrock level.dat: an 8-byte header (storage version and data length, little-endian) and little-endian NBT.
/// </summary>
public static class LevelDatFile
{
    public static RootTag Read(Stream stream)
    {
        // The stream is left open so the NBT can be read from it after this reader is disposed.
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
        var version = reader.ReadInt32();
        var length = reader.ReadInt32();
        // Length must equal the bytes after the 8-byte header (a 1000-byte file needs 992).
        // Reading Length requires a seekable stream.
        if (length != stream.Length - 8)
            throw new InvalidDataException($"level.dat (version {version}) has {stream.Length - 8} bytes of data, its header says {length}");
        return NbtConvert.Deserialize(stream, BinaryNbtFormat.Little);
    }
}
