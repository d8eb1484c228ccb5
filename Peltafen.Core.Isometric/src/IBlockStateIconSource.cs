/*
 * Asynchronously produces an RGBA icon image for one block state at a requested pixel size.
 */
using System.Threading.Tasks;
using Peltafen.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public interface IBlockStateIconSource
{
	Task<Image<Rgba32>> GenerateAsync(int blockStateId, int pixelSize);
}
