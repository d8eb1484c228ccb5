/*
 * Immutable key over a byte sequence; its hash is computed once from the bytes at construction and
 * then returned unchanged by GetHashCode.
 */
namespace Peltafen.Level.Abstractions.BlockRegistry;

public readonly partial struct BlockKey : IEquatable<BlockKey>
{
    public readonly int HashCode;
    public readonly ReadOnlyMemory<byte> Data;

    public BlockKey(ReadOnlyMemory<byte> data)
    {
        Data = data;
        HashCode = CalcHashCode(Data.Span);
    }

    public static int CalcHashCode(ReadOnlySpan<byte> data)
    {
        var hash = 0;
        // Multiplication binds tighter than XOR, so each step is (hash * 31) ^ b, wrapping on
        // overflow in the default unchecked context; for the bytes 1, 2 the hash goes 0 → 1 → 29.
        foreach (var b in data) hash = hash * 31 ^ b;
        return hash;
    }

    #region IEquatable<BlockKey> Members

    bool IEquatable<BlockKey>.Equals(BlockKey other)
    {
        return Equals(other);
    }

    #endregion

    public override bool Equals(object? obj)
    {
        if (obj == null) return false;
        return obj is BlockKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode;
    }
}
