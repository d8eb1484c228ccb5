/*
 * Supplies per-block-state pixel data as arrays of Rgba32 arrays, with a batch async generation
 * call.
 */
using System.Threading.Tasks;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public interface IBlockStateImageProvider
{
	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);

	Rgba32[][] GetItem(int blockStateId);
}
