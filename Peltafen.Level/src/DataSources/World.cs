/*
 * Reads world metadata from disk and decides which loader handles a folder. GetWorldType
 * classifies a directory by its marker files. GetWorldAsync and EnumDimensionIdsAsync call it
 * first and then dispatch to the Java, Bedrock or Hytale code, returning null or an empty list
 * when nothing matches. DeserializeLevelDat parses a level.dat by sniffing its leading bytes for
 * either the gzip form or the Bedrock header form.
 */
using System.Text;

using ICSharpCode.SharpZipLib.GZip;

using Microsoft.Extensions.Primitives;

using Serilog;

using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources
{
    public static class World
    {

        public static RootTag? DeserializeLevelDat(string fileName)
        {
            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // leaveOpen is true, so disposing the reader leaves the stream open for the outer
                // using to close.
                using (BinaryReader br = new BinaryReader(file, Encoding.UTF8, true))
                {
                    // Check first format which is gzip compressed
                    // https://minecraft.wiki/w/Java_Edition_level_format#level.dat_format
                    file.Seek(0, SeekOrigin.Begin);
                    // BinaryReader reads little-endian, so the gzip magic bytes 0x1F 0x8B arrive
                    // as 0x8B1F. A file shorter than two bytes makes this throw
                    // EndOfStreamException.
                    ushort header = br.ReadUInt16();
                    if (header == 0x8B1F)
                    {
                        // Rewound so the decompressor sees the gzip header again. IsStreamOwner =
                        // false leaves closing the file to the outer using.
                        file.Seek(0, SeekOrigin.Begin);
                        using GZipInputStream gzipStream = new GZipInputStream(file) { IsStreamOwner = false };
                        return NbtConvert.Deserialize(gzipStream, BinaryNbtFormat.Big);
                    }
                    
                    // Check Bedrock format
                    // https://minecraft.wiki/w/Bedrock_Edition_level_format#level.dat_file

                    file.Seek(0, SeekOrigin.Begin);
                    int version = br.ReadInt32();
                    
                    if (version is >= 5 and <= 10) 
                    {
                        int length = br.ReadInt32();
                        // The declared length must cover the rest of the file exactly, so a
                        // 1000-byte file must declare 992 after its 8-byte header. The NBT is then
                        // read straight from offset 8.
                        if (length != file.Length - 8) 
                        {
                            // File is corrupt!
                            return null;
                        }

                        return NbtConvert.Deserialize(file, BinaryNbtFormat.Little);
                    }

                    return null;
                }
            }
        }

        public static WorldType? GetWorldType(string path)
        {
            // Checked first, so a folder holding config.json and universe/worlds counts as Hytale
            // even if it also has a level.dat.
            if (File.Exists(Path.Combine(path, "config.json")) && Directory.Exists(Path.Combine(path, "universe", "worlds")))
            {
                return WorldType.Hytale;
            }
            
            if (!File.Exists(Path.Combine(path, "level.dat"))) return null;

            // A db/CURRENT file beside level.dat marks Bedrock; without it the folder is Java.
            return File.Exists(Path.Combine(path, "db", "CURRENT"))
                ? WorldType.Bedrock
                : WorldType.Java;
        }

        public static async Task<IWorld?> GetWorldAsync(string path, ILogger logger, CancellationToken ctsToken, IProgressHandler? progressHandler = null)
        {
            WorldType? worldType = GetWorldType(path);
            // Only the Java and Bedrock openers receive the progress handler.
            return worldType switch
            {
                null => null,
                WorldType.Java => await Java.JavaWorld.OpenAsync(path, logger, ctsToken, progressHandler)
                    .ConfigureAwait(false),
                WorldType.Bedrock => await Bedrock.BedrockWorld.OpenAsync(path, logger, ctsToken, progressHandler)
                    .ConfigureAwait(false),
                WorldType.Hytale => await Hytale.HytaleWorld.OpenAsync(path, logger, ctsToken)
                    .ConfigureAwait(false),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public static async Task<IEnumerable<string>> EnumDimensionIdsAsync(string path)
        {
            WorldType? worldType = GetWorldType(path);
            // Bedrock always gets these three fixed ids, without reading the folder.
            return worldType switch
            {
                null => Array.Empty<string>(),
                WorldType.Hytale => Hytale.HytaleGameFolder.EnumDimensionIds(path),
                WorldType.Java => Java.JavaGameFolder.EnumDimensionIds(path),
                WorldType.Bedrock => new[] { "minecraft:overworld", "minecraft:the_nether", "minecraft:the_end" },
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
