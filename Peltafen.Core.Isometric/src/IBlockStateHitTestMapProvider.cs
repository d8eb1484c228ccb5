/*
 * Supplies per-block-state hit-test float arrays, with a batch async generation call.
 */
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateHitTestMapProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	float[][] GetItem(int blockStateId);
}
