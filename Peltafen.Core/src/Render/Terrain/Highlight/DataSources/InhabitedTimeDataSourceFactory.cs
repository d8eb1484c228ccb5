/*
 * Creates an InhabitedTimeDataSource for each chunk rect; it holds no state, so Dispose does
 * nothing.
 */
using Peltafen.Geometry;
using Peltafen.Core.Model.Workspaces.Highlight.DataSources;
namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class InhabitedTimeDataSourceFactory : IHighlightChunkDataSourceFactory
{
    public InhabitedTimeDataSourceFactory()
    {
    }

    public void Dispose()
    {
    }

    public IHighlightChunkDataSource CreateDataSource(ChunkRect chunkRect)
    {
        return new InhabitedTimeDataSource(chunkRect);
    }
}
