/*
 * Holds one value of a block property: its tag type, and its text decoded from the raw key bytes
 * using that type and the binary format.
 */
using System;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Level.Registry.Blocks;

public class BlockPropertyValue
{
    public BlockPropertyValue(ReadOnlySpan<byte> key, TagType type, BinaryNbtFormat format)
    {
        Type = type;
        Name = key.GetAsString(type, format);
    }
    public TagType Type { get; }
    public string Name { get; }
}
