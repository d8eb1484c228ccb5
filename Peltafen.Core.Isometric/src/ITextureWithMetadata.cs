/*
 * Describes a disposable block texture: an optional shared image reference, transparency and
 * opacity flags, and an optional solid RGB color.
 */
using Peltafen.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Numerics;

namespace Peltafen.Core.Isometric;

public interface ITextureWithMetadata : IDisposable
{
	IRef<Image<Rgba32>>? TextureImage { get; }

	bool HasTransparency { get; }

	bool IsOpaque { get; }

	Rgb24? Color { get; }
}
