/*
 * Copies a whole source image into a destination image at a pixel offset, one row span at a time,
 * overwriting destination pixels rather than blending.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;
using System;

namespace Peltafen.Common;

public static class ImageExtensions
{
	//From https://github.com/SixLabors/ImageSharp/blob/0ca2c59e62c718cbe34aa2917fea11c8624adf7c/src/ImageSharp/Image/Image%7BTPixel%7D.cs#L390
	public static void DrawFast<TPixel>(this Image<TPixel> image, Image<TPixel> sourceImage, int x, int y)
		where TPixel : unmanaged, IPixel<TPixel>
	{
		// The source must fit entirely. Long arithmetic keeps width minus source width from
		// overflowing; for example, width 100 with a source width of 30 allows x from 0 to 70.
		if (x < 0 || (long)x > (long)image.Width - sourceImage.Width)
		{
			throw new ArgumentException("x is out of range");
		}

		if (y < 0 || (long)y > (long)image.Height - sourceImage.Height)
		{
			throw new ArgumentException("y is out of range");
		}

		var sourceImageWidth = sourceImage.Width;

		for (var row = 0; row < sourceImage.Height; row++)
		{
			sourceImage
				.DangerousGetPixelRowMemory(row)
				.Span
				.CopyTo(
					image
						.DangerousGetPixelRowMemory(y + row)
						.Span.Slice(start: x, sourceImageWidth)
				);
		}
	}
}
