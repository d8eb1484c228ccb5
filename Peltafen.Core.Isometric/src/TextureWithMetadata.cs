/*
 * Describes a face's surface as either a referenced image or a flat color, together with
 * transparency flags. Disposing releases the image reference.
 */
using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.Isometric;

public class TextureWithMetadata : ITextureWithMetadata, IDisposable
{
	public TextureWithMetadata(IRef<Image<Rgba32>>? textureImage, bool hasTransparency, bool isOpaque)
	{
		TextureImage = textureImage;
		HasTransparency = hasTransparency;
		IsOpaque = isOpaque;
	}

	/// <summary>
	/// A flat color is always treated as opaque with no transparency.
	/// </summary>
	public TextureWithMetadata(Rgb24 color)
	{
		Color = color;
		HasTransparency = false;
		IsOpaque = true;
	}

	public Rgb24? Color { get; }

	public IRef<Image<Rgba32>>? TextureImage { get; }
	public bool HasTransparency { get; }
	public bool IsOpaque { get; }

	public void Dispose()
	{
		TextureImage?.Dispose();
	}
}
