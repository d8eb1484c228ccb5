/*
 * Disposable source of block images, each sized on request, per block state and optional biome.
 */
namespace Peltafen.Core.Textures;

public interface IBlockImageProvider : IDisposable
{
    IMultiBlockImage GetBlockImage(int blockState, int? biome);
    Task EnsureGenerated(ReadOnlyMemory<int> blockStates);
}
