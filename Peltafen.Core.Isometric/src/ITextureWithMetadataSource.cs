/*
 * Asynchronously looks up a texture with metadata by block state name; the result may be null; the
 * source is disposable.
 */
using Peltafen.Common;
using SixLabors.ImageSharp;
using System;
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface ITextureWithMetadataSource : IDisposable
{
	Task<IRef<ITextureWithMetadata>?> GetTextureImage(
		string blockStateName);
}
