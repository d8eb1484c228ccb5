/*
 * Supplies each block state's models as random variants wrapped in IRefC, with a batch async
 * generation call; the provider itself is disposable.
 */
using System;
using System.Threading.Tasks;
using Peltafen.Common;
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.Isometric;

public interface IBlockStateModelProvider : IDisposable
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	IRefC<RandomVariants<BlockStateModel>> GetItem(int blockStateId);
}
