/*
 * Rents a parser from a static pool shared by all owners and resets it onto the given buffer and
 * format; Dispose closes it and returns it, so Parser must not be used after disposal.
 */
using Microsoft.Extensions.ObjectPool;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Level;

public class BinaryNbtMemoryParserOwner : IDisposable
{
    public BinaryNbtMemoryParserOwner(ReadOnlyMemory<byte> inputBuffer, BinaryNbtFormat format)
    {
        Parser = Pool.Get();
        Parser.Reset(inputBuffer, format);
    }

    public PooledBinaryNbtMemoryParser Parser { get; }

    public void Dispose()
    {
        Parser.Close();
        Pool.Return(Parser);
    }

    private static readonly ObjectPool<PooledBinaryNbtMemoryParser> Pool =
        ObjectPool.Create(new DefaultPooledObjectPolicy<PooledBinaryNbtMemoryParser>());
}
