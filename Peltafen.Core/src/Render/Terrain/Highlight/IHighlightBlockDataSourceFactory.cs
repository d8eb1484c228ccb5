/*
 * Disposable factory that creates a block highlight data source for a given block rectangle.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightBlockDataSourceFactory : IDisposable
{
    IHighlightBlockDataSource CreateDataSource(BlockRect blockRect);
}
