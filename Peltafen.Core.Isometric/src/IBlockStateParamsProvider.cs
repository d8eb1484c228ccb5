/*
 * Supplies a params array per block state id, with batch async generation.
 */
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateParamsProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	BlockStateParams[] GetItem(int blockStateId);
}
