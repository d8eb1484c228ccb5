/*
 * Supplies an ambient occlusion map array per block state id, with batch async generation.
 */
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateAmbientOcclusionMapProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	AmbientOcclusionMap[] GetItem(int blockStateId);
}
