/*
 * Returns block model arrays per block state after asynchronous generation.
 */
namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelSource : IDisposable
{
    Task EnsureGenerated(ReadOnlyMemory<int> blockStates);
    IBlockModel[] GetItem(int blockState);
}
