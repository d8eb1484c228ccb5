/*
 * A value key that names a block by file number, offset and size. Equality compares all three
 * fields and the hash combines them, so two keys match only when every field matches, and the
 * struct can key generic collections without boxing.
 */
using System;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public readonly struct BlockCacheKey(int file, long offset, long size) : IEquatable<BlockCacheKey>
{
    public readonly int File = file;
    public readonly long Offset = offset;
    public readonly long Size = size;

    public bool Equals(BlockCacheKey other)
    {
        return File == other.File && Offset == other.Offset && Size == other.Size;
    }


    public override bool Equals(object? obj)
    {
        return obj is BlockCacheKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(File, Offset, Size);
    }
}
