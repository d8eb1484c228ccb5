/*
 * Supplies illumination map arrays per block state id, with a batch async generation call.
 */
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateIlluminationMapProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	IsometricIlluminationMap[] GetItem(int blockStateId);
}
