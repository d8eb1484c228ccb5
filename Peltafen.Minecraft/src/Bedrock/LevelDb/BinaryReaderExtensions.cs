/*
 * Reads length-prefixed fields: a 7-bit encoded integer gives the byte count, and that many bytes
 * follow, returned raw or decoded as UTF-8.
 */
namespace Peltafen.Minecraft.Bedrock.LevelDb
{
    using System.IO;
    using System.Text;

    public static class BinaryReaderExtensions
    {
        /// <summary>
        /// If the stream ends early, ReadBytes returns fewer bytes than the prefix states.
        /// </summary>
        public static string ReadLevelDbString(this BinaryReader reader) =>
            Encoding.UTF8.GetString(reader.ReadBytes(reader.Read7BitEncodedInt()));

        public static byte[] ReadLevelDbByteArray(this BinaryReader reader) =>
            reader.ReadBytes(reader.Read7BitEncodedInt());
    }
}
