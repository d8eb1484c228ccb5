/*
 * Rebuilds an in-memory table from a log. Each log record is a batch holding a 64-bit starting
 * sequence number, a 32-bit operation count, and then put (type 1) or delete (type 0) operations.
 * Operations are applied in log order to a map keyed by byte content, so a later write to a key
 * replaces an earlier one, and Sequences keeps the number of that last write. When the log runs
 * out, the map is sorted bytewise into Entries.
 */
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb.SStable;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public class MemTable
{
    public OrderedDictionary<byte[], byte[]?> Entries { get; private set; } = new OrderedDictionary<byte[], byte[]?>();

    /// <summary>The sequence number of each key's newest entry: its batch's sequence number plus its place in the batch.</summary>
    public Dictionary<byte[], long> Sequences { get; } = new(ByteArrayComparer.Default);

    public static MemTable FromFile(string fileName)
    {
        // The file is opened with ReadWrite and Delete sharing, so the log can be read while
        // another process still has it open.
        using var r = new LogReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), false);
        return FromLogReader(r);
    }

    public static MemTable FromLogReader(LogReader logReader)
    {
        var memTable = new MemTable();
        var map = new Dictionary<byte[], byte[]?>(ByteArrayComparer.Default);

        while (logReader.GetNext(out var entryStream))
        {
            // Records the reader yields as null are skipped, and reading goes on.
            if (entryStream == null) continue;
            using (entryStream)
            using (var memReader = new BinaryReader(entryStream))
            {
                var seqNum = memReader.ReadInt64();
                var batchCount = memReader.ReadUInt32();

                for (var i = 0; i < batchCount; i++)
                {
                    //if more than one of each batch it will add it repeatedly, newly added (2nd) will always be kept.
                    var type = memReader.ReadByte();
                    if (type == 1)
                    {
                        var key = memReader.ReadLevelDbByteArray();
                        if (key == null) throw new InvalidDataException("Null key in memtable");
                        var value = memReader.ReadLevelDbByteArray();
                        map[key] = value;
                        // Each operation's number is the batch start plus its index. A batch
                        // starting at 100 with three operations numbers them 100, 101 and 102.
                        memTable.Sequences[key] = seqNum + i;
                        continue;
                    }

                    if (type == 0)
                    {
                        var key = memReader.ReadLevelDbByteArray();
                        if (key == null) throw new InvalidDataException("Null key in memtable");
                        // A deletion stays in the table as an entry with a null value instead of
                        // being removed.
                        map[key] = null;
                        memTable.Sequences[key] = seqNum + i;
                        continue;
                    }

                    // Any other operation type aborts the whole load, so no partial table is
                    // returned.
                    throw new InvalidDataException($"Invalid operation type: {type}");
                }
            }
        }

        memTable.Entries = new OrderedDictionary<byte[], byte[]?>(map.OrderBy(x => x.Key, ByteArrayComparer.Default), ByteArrayComparer.Default);
        return memTable;
    }
}
