using System;
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateQuadsProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	MultipartRenderQuadsWithTextures[] this[int blockStateId] { get; }
}
