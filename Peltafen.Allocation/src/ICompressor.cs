namespace Peltafen.Allocation;

public interface ICompressor
{
    IArrayPoolMemoryOwner<byte> Decompress(ReadOnlyMemory<byte> compressed);
}
