/*
 * Reads a table's fixed 48-byte footer from the end of a seekable stream. It first checks the
 * trailing 8-byte magic number, then decodes the metaindex and index block handles from the
 * footer's start, and checks each handle against the stream.
 */
using System.Text;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;


public class TableFooter
{
    public static readonly byte[] MagicNumber = [0x57, 0xFB, 0x80, 0x8B, 0x24, 0x75, 0x47, 0xDB];
    public static readonly int FooterSize = 48;

    public BlockHandle MetaIndexHandle { get; set; }
    public BlockHandle BlockIndexHandle { get; set; }

    public static TableFooter LoadFrom(Stream s)
    {
        // The reader leaves the stream open, so the caller still owns and disposes it.
        using var r = new BinaryReader(s, Encoding.UTF8, true);

        s.Seek(-MagicNumber.Length, SeekOrigin.End);
        if (!r.ReadBytes(MagicNumber.Length).SequenceEqual(MagicNumber))
            throw new InvalidDataException("Invalid table footer: magic number mismatch.");

        s.Seek(-FooterSize, SeekOrigin.End);

        // Initializers run in order, so four varints are read: the metaindex offset and size, then
        // the index offset and size.
        var footer = new TableFooter
        {
            MetaIndexHandle = new BlockHandle { Offset = r.Read7BitEncodedInt64(), Size = r.Read7BitEncodedInt64() },
            BlockIndexHandle = new BlockHandle { Offset = r.Read7BitEncodedInt64(), Size = r.Read7BitEncodedInt64() }
        };

        footer.MetaIndexHandle.ValidateAgainst(s);
        footer.BlockIndexHandle.ValidateAgainst(s);

        return footer;
    }
}
