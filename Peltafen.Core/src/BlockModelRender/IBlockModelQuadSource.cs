/*
 * Returns quad arrays per block state index once its sources and quads have been ensured
 * asynchronously; it is disposable.
 */
using Peltafen.Core.AsyncProviders;

namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelQuadSource : IDisposable
{
    Task EnsureGenerated(ReadOnlyMemory<int> blockStateIndices);

    BlockModelQuad[][] GetItem(int blockStateIndex);
    Task EnsureSourcesGenerated(ReadOnlyMemory<int> blockStateIndices);
}
