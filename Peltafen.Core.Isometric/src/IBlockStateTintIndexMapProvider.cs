/*
 * Supplies byte arrays of tint indices per block state id, with batch generation.
 */
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateTintIndexMapProvider
{
    Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

    byte[][] GetItem(int blockStateId);
}
