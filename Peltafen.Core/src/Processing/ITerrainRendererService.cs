/*
 * Disposable service that starts rendering a batch of terrain requests asynchronously and turns a
 * request's block rectangle into a data source rectangle.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;

namespace Peltafen.Core.Processing;

public interface ITerrainRendererService<TPixel> : IDisposable where TPixel : unmanaged, IPixel<TPixel>
{
    Task StartRenderAsync(IReadOnlyCollection<TerrainRenderRequest<TPixel>> renderRequests);
    BlockRect GetDataSourceRect(BlockRect renderRequestBlockRect);
}
