/*
 * Content-based equality and hashing for read-only byte memory, so slices of different buffers
 * match as dictionary keys. The hash uses the same (hash * 31) ^ byte fold as ByteArrayComparer,
 * so equal contents hash alike in both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public class ByteMemoryComparer : IEqualityComparer<ReadOnlyMemory<byte>>
{
    public static ByteMemoryComparer Default = new();

    public bool Equals(ReadOnlyMemory<byte> x, ReadOnlyMemory<byte> y)
    {
        return x.Span.SequenceEqual(y.Span);
    }

    public int GetHashCode(ReadOnlyMemory<byte> obj)
    {
        unchecked
        {
            var hash = 0;
            var span = obj.Span;
            for (var i = 0; i < obj.Length; i++)
            {
                var b = span[i];
                hash = hash * 31 ^ b;
            }

            return hash;
        }
    }
}
