/*
 * Keeps a set of chunk points registered with a ChunkCache for the holder's lifetime: the
 * constructor adds it through AddHolder, and Dispose removes it through RemoveHolder.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.BlockModelRender.ImageSource
{
    public class ChunkCacheHolder : IDisposable
    {
        private readonly ChunkCache _chunkCache;

        public ChunkCacheHolder(ChunkCache chunkCache, HashSet<ChunkPoint> chunksToHold)
        {
            ChunksToHold = chunksToHold;
            _chunkCache = chunkCache;
            _chunkCache.AddHolder(this);
        }

        public HashSet<ChunkPoint> ChunksToHold { get; }

        public void Dispose()
        {
            _chunkCache.RemoveHolder(this);
        }
    }
}
