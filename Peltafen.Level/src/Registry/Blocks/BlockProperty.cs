/*
 * Describes one block property by name and collects the distinct values seen for it, keyed by
 * their raw encoded bytes. GetOrAddValue builds each value once from those bytes, while GetValue
 * finds a value by its decoded name.
 */
using System.Collections.Concurrent;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using System.Collections.Generic;
using System;
using System.Text;
using Microsoft.Extensions.Primitives;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Level.Registry.Blocks;

public class BlockProperty
{
    public BlockProperty(ReadOnlyMemory<byte> key) : this(Encoding.UTF8.GetString(key.Span))
    {
    }
    private readonly ConcurrentDictionary<ReadOnlyMemory<byte>, BlockPropertyValue> _values =
        new(ByteMemoryComparer.Default);
    public BlockProperty(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public BlockPropertyValue? GetValue(StringSegment value)
    {
        foreach (var kvp in _values)
        {
            // This is a linear scan over every value, comparing decoded names, so its cost grows
            // with the number of values.
            if ((StringSegment)kvp.Value.Name == value)
                return kvp.Value;
        }

        return null;
    }

    public BlockPropertyValue GetOrAddValue(ReadOnlyMemory<byte> valueKey, TagType type, BinaryNbtFormat format)
    {
        if (_values.TryGetValue(valueKey, out var result))
            return result;

        var result2 = new BlockPropertyValue(valueKey.Span, type, format);
        // If two threads race, GetOrAdd returns whichever value was stored first and result2 is
        // dropped. ToArray copies the key, so it does not keep the caller's buffer.
        return _values.GetOrAdd(valueKey.ToArray(), result2);
    }

    public IEnumerable<BlockPropertyValue> GetValues()
    {
        return _values.Values;
    }
}
