using System.Text;

namespace Peltafen.Level.Abstractions.BlockRegistry;

public readonly partial struct BlockKey
{
    /// <summary>
    /// The hash comparison is a cheap early reject; the bytes are compared only when the hashes
    /// match.
    /// </summary>
    public bool Equals(BlockKey other)
    {
        return HashCode == other.HashCode && Data.Span.SequenceEqual(other.Data.Span);
    }

    /// <summary>Copies the key's bytes, so it can be stored while the source buffer is reused.</summary>
    public BlockKey Clone()
    {
        return new BlockKey(Data.ToArray());
    }

    public override string ToString()
    {
        return Encoding.UTF8.GetString(Data.Span);
    }
}
