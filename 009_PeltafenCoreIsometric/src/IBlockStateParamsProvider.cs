using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateParamsProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	BlockStateParams[] this[int blockStateId] { get; }
}
