/*
 * Equality, hashing and lexicographic ordering for byte arrays by content. Bytes compare as
 * unsigned values, and null counts as equal only to null.
 */
using System;
using System.Collections.Generic;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public class ByteArrayComparer : IEqualityComparer<byte[]>, IComparer<byte[]>
{
    public static ByteArrayComparer Default = new();

    public bool Equals(byte[]? x, byte[]? y)
    {
        return x == null && y == null || x != null && y != null && x.AsSpan().SequenceEqual(y.AsSpan());
    }

    public int GetHashCode(byte[] obj)
    {
        unchecked
        {
            var hash = 0;
            foreach (var b in obj)
            {
                // By operator precedence this is (hash * 31) ^ b, and overflow wraps under
                // unchecked. Example: [1, 2] gives 1 after the first byte, then 31 ^ 2 = 29.
                hash = hash * 31 ^ b;
            }

            return hash;
        }
    }

    public int Compare(byte[]? x, byte[]? y)
    {
        // Null sorts before any array.
        if (x == null && y == null)
            return 0;
        if (x == null)
            return -1;
        if (y == null)
            return 1;

        var minLength = Math.Min(x.Length, y.Length);
        for (var i = 0; i < minLength; i++)
        {
            var result = x[i].CompareTo(y[i]);
            if (result != 0)
                return result;
        }

        // When one array is a prefix of the other, the shorter one sorts first, so [1] comes
        // before [1, 0].
        return x.Length.CompareTo(y.Length);
    }
}
