/*
 * Returns shadow map arrays per block state after asynchronous generation; it is disposable.
 */
using Peltafen.Core.AsyncProviders;

namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelShadowMapSource : IDisposable
{
    Task EnsureGenerated(ReadOnlyMemory<int> blockStates);
    BlockModelShadowMap[] GetItem(int blockState);
}
