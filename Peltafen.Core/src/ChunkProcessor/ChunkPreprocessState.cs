/*
 * Bundles read-only views of a chunk's integer arrays for blocks, block states and biomes.
 */
namespace Peltafen.Core.ChunkProcessor;

public struct ChunkPreprocessState
{
	public ReadOnlyMemory<int> Blocks { get; init; }
	public ReadOnlyMemory<int> BlockStates { get; init; }
	public ReadOnlyMemory<int> Biomes { get; init; }
}
