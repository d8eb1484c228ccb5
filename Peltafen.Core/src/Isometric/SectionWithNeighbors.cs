/*
 * Caches a 3×3×3 block of chunk sections and the 3×3 chunks around one centre chunk and section,
 * so block state, biome and tint lookups can reach into neighbours. Update swaps the centre and
 * both arrays at once, and every lookup measures its offsets from that centre. Block coordinates
 * are split through Metrics into a chunk point, a section Y, and chunk-relative X and Z. Anything
 * more than one chunk or section from the centre yields null, or 0 for tint.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Isometric
{
    public class SectionWithNeighbors
    {
        public SectionWithNeighbors(WorldMetrics metrics)
        {
            Metrics = metrics;
            // Slot index is x*9 + z*3 + y, where each part is the offset from the centre plus one,
            // so the centre section sits at 13.
            Sections = new IWorldChunkSection[3 * 3 * 3];
            Chunks = new IWorldChunk[3 * 3];
            // Sentinel centre; because both arrays still hold only nulls, every lookup before
            // Update yields null or 0.
            SectionY = int.MinValue;
            ChunkPoint = new ChunkPoint(int.MinValue, int.MinValue);
        }

        /// <summary>
        /// The arrays are kept by reference; sections needs 27 entries and chunks needs 9 in
        /// GetSection's layout, because nothing here checks their lengths.
        /// </summary>
        public void Update(ChunkPoint chunkPoint, int sectionY, IWorldChunk?[] chunks, IWorldChunkSection?[] sections)
        {
            ChunkPoint = chunkPoint;
            SectionY = sectionY;
            Chunks = chunks;
            Sections = sections;
        }
        public IWorldChunkSection?[] Sections { get; private set; }
        public IWorldChunk?[] Chunks { get; private set; }
        public ChunkPoint ChunkPoint { get; private set; }
        public int SectionY { get; private set; }

        public WorldMetrics Metrics { get; }


        /// <summary>
        /// Gets block at workspace offset x (east) and y (up)
        /// </summary>
        public int? GetBlockStateIndex(int x, int z, int y)
        {
            // Null when the block lies outside the neighbourhood or its slot is empty, and the
            // method then returns null.
            var section = GetSection(x, z, y).Section;
            var chunkBlock = new BlockPoint(x, z).ToChunkRelative(Metrics);
            var sectionBlockY = Metrics.GetSectionRelativeBlockY(y);
            return section?.GetBlockStateIndex(chunkBlock.X, chunkBlock.Z, sectionBlockY);
        }

        public (IWorldChunk? Chunk, IWorldChunkSection? Section) GetSection(int x, int z, int y)
        {
            var chunkPoint = new BlockPoint(x, z).ToChunkPoint(Metrics);
            var sectionY = Metrics.GetSection(y);
            return GetSection(chunkPoint, sectionY);
        }

        public (IWorldChunk? Chunk, IWorldChunkSection? Section) GetSection(ChunkPoint chunkPoint, int sectionY)
        {
            var chunkXOffset = chunkPoint.X - ChunkPoint.X;
            // Each axis must be within one of the centre; for example, centre chunk X 4 and
            // requested X 6 give offset 2, so nothing is returned.
            if (chunkXOffset is < (-1) or > 1)
                return (null, null);

            var chunkZOffset = chunkPoint.Z - ChunkPoint.Z;
            if (chunkZOffset is < (-1) or > 1)
                return (null, null);

            var sectionYOffset = sectionY - SectionY;
            if (sectionYOffset is < (-1) or > 1)
                return (null, null);

            var chunkXIndex = chunkXOffset + 1;
            var chunkZIndex = chunkZOffset + 1;
            var yIndex = sectionYOffset + 1;

            // Example: offsets (1, 0, -1) become indexes (2, 1, 0), giving section index 2*9 + 1*3
            // + 0 = 21 and chunk index 2*3 + 1 = 7.
            var sectionIndex = (chunkXIndex * 3 * 3) + (chunkZIndex * 3) + yIndex;
            var section = Sections[sectionIndex];

            var chunkIndex = (chunkXIndex * 3) + chunkZIndex;
            var chunk = Chunks[chunkIndex];

            return (chunk, section);
        }

        /// <summary>
        /// Uses the same bounds and chunk indexing as GetSection but ignores Y.
        /// </summary>
        public IWorldChunk? GetChunk(ChunkPoint chunkPoint)
        {
            var chunkXOffset = chunkPoint.X - ChunkPoint.X;
            if (chunkXOffset is < (-1) or > 1)
                return null;

            var chunkZOffset = chunkPoint.Z - ChunkPoint.Z;
            if (chunkZOffset is < (-1) or > 1)
                return null;

            var chunkXIndex = chunkXOffset + 1;
            var chunkZIndex = chunkZOffset + 1;

            var chunkIndex = (chunkXIndex * 3) + chunkZIndex;
            var chunk = Chunks[chunkIndex];

            return chunk;
        }


        /// <summary>
        /// Gets biome at workspace offset x (east) and y (up)
        /// </summary>
        public int? GetBiomeIndex(int x, int z, int y)
        {
            // The section Y range check still applies, so a block more than one section above or
            // below the centre returns null even when its chunk is loaded.
            var (chunk, section) = GetSection(x, z, y);
            if (chunk == null)
                return null;

            var chunkBlock = new BlockPoint(x, z).ToChunkRelative(Metrics);
            if (chunk.HasBiomes)
                return chunk.GetBiomeIndex(chunkBlock.X, chunkBlock.Z, y);

            return null;
        }

        public uint GetTint(int x, int z)
        {
            var chunk = GetChunk(new BlockPoint(x, z).ToChunkPoint(Metrics));
            // A missing or out-of-range chunk gives tint 0 rather than null.
            if (chunk == null)
                return 0;
            var chunkBlock = new BlockPoint(x, z).ToChunkRelative(Metrics);
            return chunk.GetTint(chunkBlock.X, chunkBlock.Z);
        }
    }
}
