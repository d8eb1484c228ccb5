/*
 * Supplies textured multipart render quads per block state id, with batch async generation.
 */
using System;
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IBlockStateQuadsProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	MultipartRenderQuadsWithTextures[] GetItem(int blockStateId);
}
