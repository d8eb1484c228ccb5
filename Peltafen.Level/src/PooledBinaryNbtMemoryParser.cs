/*
 * Wraps the base Close and Reset in public members so BinaryNbtMemoryParserOwner can recycle
 * parser instances.
 */
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Level;

public class PooledBinaryNbtMemoryParser : BinaryNbtMemoryParser
{
    public new void Close()
    {
        base.Close();
    }

    public new void Reset(ReadOnlyMemory<byte> inputBuffer, BinaryNbtFormat format)
    {
        base.Reset(inputBuffer, format);
    }
}
