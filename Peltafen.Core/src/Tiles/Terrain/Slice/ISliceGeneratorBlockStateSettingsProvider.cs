/*
 * Gives slice generator settings per block state, with an async batch step over block states.
 */
namespace Peltafen.Core.Tiles.Terrain.Slice;

public interface ISliceGeneratorBlockStateSettingsProvider
{
    SliceGeneratorBlockStateSettings GetBlockStateSettings(int blockState);
    Task EnsureGenerated(ReadOnlyMemory<int> blockStates);
}
