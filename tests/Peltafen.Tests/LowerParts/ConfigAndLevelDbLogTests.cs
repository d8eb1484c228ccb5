/*
 * Holds two tests of low-level readers. The first writes five "ordertest" files into the config
 * folder beside the test assembly, lists them through ConfigFileEnumerator and checks their order,
 * deleting them in finally. The second encodes write batches with Batch, frames them in 32 KiB log
 * blocks with WriteLog, and checks that MemTable.FromFile merges keys, keeps the newest value,
 * records a deletion and rebuilds a record split across two blocks.
 */
using Peltafen.Config;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

namespace Peltafen.Tests.LowerParts;

public class ConfigAndLevelDbLogTests
{
    [Fact]
    public void ConfigFileEnumeratorPutsDefaultFilesFirst()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "config");
        // The expected result is names[3], names[2], names[1], names[0]; names[4] under "if-extra"
        // is absent from it.
        var names = new[] { "b.ordertest.txt", "a.ordertest.java.txt", Path.Combine("x", "default.ordertest.txt"), Path.Combine("default", "z.ordertest.txt"), Path.Combine("if-extra", "c.ordertest.txt") };
        foreach (var name in names)
        {
            // Some names include a subfolder, which has to exist before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(config, name))!);
            File.WriteAllText(Path.Combine(config, name), name);
        }
        try
        {
            var found = ConfigFileEnumerator.EnumerateFiles("ordertest", ["Java"], [".txt"]).ToList();
            // Each returned stream is closed before the files are deleted in finally.
            found.ForEach(f => f.ConfigStream.Dispose());
            Assert.Equal(new[] { names[3], names[2], names[1], names[0] }, found.Select(f => f.ConfigName));
        }
        finally
        {
            foreach (var name in names)
                File.Delete(Path.Combine(config, name));
        }
    }

    [Fact]
    public void MemTableReadsALogWhoseRecordSpansTwoBlocks()
    {
        var path = Path.GetTempFileName();
        try
        {
            // 40000 bytes is more than one 32768-byte block, so batch1 must be split into
            // fragments.
            var big = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
            // Type 0x01 puts a value and 0x00 deletes a key; batch1 holds two entries (sequences 1
            // and 2), so batch2 starts at 3 and batch3 at 4.
            var batch1 = Batch(1, (0x01, "alpha"u8.ToArray(), big), (0x01, "beta"u8.ToArray(), "b1"u8.ToArray()));
            var batch2 = Batch(3, (0x01, "beta"u8.ToArray(), "b2"u8.ToArray()), (0x00, "alpha"u8.ToArray(), null));
            var batch3 = Batch(4, (0x01, "gamma"u8.ToArray(), "g"u8.ToArray()));
            File.WriteAllBytes(path, WriteLog(batch1, batch2, batch3));

            var table = MemTable.FromFile(path);

            // Keys come back sorted; alpha's value is null because batch2 deleted it, and beta
            // holds batch2's b2 instead of b1.
            Assert.Equal(new[] { "alpha", "beta", "gamma" }, table.Entries.Keys.Select(k => System.Text.Encoding.UTF8.GetString(k)));
            Assert.Null(table.Entries.Values.First());
            Assert.Equal("b2"u8.ToArray(), table.Entries.Values.ElementAt(1));

            // With only batch1 in the log, the 40000-byte value has to be rebuilt whole from its
            // two fragments.
            File.WriteAllBytes(path, WriteLog(batch1));
            Assert.Equal(big, MemTable.FromFile(path).Entries.Values.First());
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Layout: 8-byte sequence and 4-byte entry count (BinaryWriter writes little-endian), then per
    /// entry a type byte and a length-prefixed key. A value is written only when it is not null, so
    /// a deletion carries just its key.
    /// </summary>
    private static byte[] Batch(ulong sequence, params (byte Type, byte[] Key, byte[]? Value)[] entries)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(sequence);
        w.Write((uint)entries.Length);
        foreach (var (type, key, value) in entries)
        {
            w.Write(type);
            w.Write7BitEncodedInt(key.Length);
            w.Write(key);
            if (value == null) continue;
            w.Write7BitEncodedInt(value.Length);
            w.Write(value);
        }
        return ms.ToArray();
    }

    // The LevelDB log layout: 32 KiB blocks of fragments with a 7-byte header (crc, length, type).
    private static byte[] WriteLog(params byte[][] records)
    {
        var ms = new MemoryStream();
        foreach (var record in records)
        {
            var offset = 0;
            do
            {
                // Bytes left in the current block.
                var left = 32768 - (int)(ms.Length % 32768);
                // Fewer than 7 bytes cannot hold a header, so zeros fill the rest of the block and
                // the fragment starts in the next one.
                if (left < 7)
                {
                    ms.Write(new byte[left]);
                    left = 32768;
                }
                // batch1 is 40031 bytes: the first fragment takes 32761 bytes (a whole block minus
                // the header) and the second holds the other 7270.
                var length = Math.Min(left - 7, record.Length - offset);
                var first = offset == 0;
                var last = offset + length == record.Length;
                // 1 is a whole record, 2 its first fragment, 3 a middle one and 4 the last.
                var type = first && last ? 1 : first ? 2 : last ? 4 : 3;
                // Four zero bytes fill the crc field, then the length low byte first, then the
                // type.
                ms.Write([0, 0, 0, 0, (byte)length, (byte)(length >> 8), (byte)type]);
                ms.Write(record, offset, length);
                offset += length;
            } while (offset < record.Length);
        }
        return ms.ToArray();
    }
}
