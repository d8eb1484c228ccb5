/*
 * Supplies a combined image array per block state id, with batch async generation.
 */
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateCombinedImageProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	BlockStateCombinedImage[] GetItem(int blockStateId);
}
