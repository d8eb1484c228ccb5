/*
 * Reads length-prefixed fields in which a 7-bit encoded count comes before the bytes. The
 * byte-array form returns null for a zero count, while the string form decodes the bytes as UTF-8.
 */
using System.IO;
using System.Text;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public static class BinaryReaderExtensions
{
    public static byte[]? ReadLevelDbByteArray(this BinaryReader br)
    {
        var len = br.Read7BitEncodedInt();

        return len != 0 ? br.ReadBytes(len) : null;
    }

    public static string ReadLevelDbString(this BinaryReader br)
    {
        return Encoding.UTF8.GetString(br.ReadBytes(br.Read7BitEncodedInt()));
    }
}
