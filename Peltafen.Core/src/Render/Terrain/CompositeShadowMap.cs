/*
 * Presents a rectangle of per-tile shadow maps as a single shadow map covering their combined
 * block area. The constructor reads each non-null reference's Item once, caches it in a parallel
 * array with the same indices, and folds every cached map's elevation range into the overall
 * MaxElevation and MinElevation. Queries find the tile covering a block column and forward to that
 * tile's map. Where no map covers the column, they return neutral results: 0 for a hit and null
 * for an elevation.
 */
using System;
using Peltafen.Common;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain
{
    public partial class CompositeShadowMap : IShadowMap, IDisposable
    {
        readonly int _tileBlockSize;
        readonly IntRect _tileRect;
        readonly IRef<IShadowMap>?[,] _shadowMapRefs;
        readonly IShadowMap?[,] _shadowMaps;
        readonly WorldMetrics _worldMetrics;

        public CompositeShadowMap(IntRect tileRect, int tileBlockSize, IRef<IShadowMap>?[,] shadowMapRefs, WorldMetrics worldMetrics)
        {
            _tileBlockSize = tileBlockSize;
            _tileRect = tileRect;
            _shadowMapRefs = shadowMapRefs;
            _worldMetrics = worldMetrics;

            // Indexed [localTileX, localTileZ] like the reference array; slots whose reference is
            // null stay null.
            _shadowMaps = new IShadowMap?[shadowMapRefs.GetLength(0), shadowMapRefs.GetLength(1)];

            BlockRect = _tileRect.ToBlockRect(_tileBlockSize);

            // Start at the opposite extremes so the first map replaces both; with no maps at all
            // they stay int.MinValue and int.MaxValue.
            int maxElevation = int.MinValue;
            int minElevation = int.MaxValue;

            for (int localTileX = 0; localTileX < _tileRect.Width; localTileX++)
            {
                for (int localTileZ = 0; localTileZ < _tileRect.Height; localTileZ++)
                {
                    if (_shadowMapRefs[localTileX, localTileZ] is { } shadowMapRef)
                    {
                        var item = shadowMapRef.Item;
                        _shadowMaps[localTileX, localTileZ] = item;

                        maxElevation = Math.Max(maxElevation, item.MaxElevation);
                        minElevation = Math.Min(minElevation, item.MinElevation);
                    }
                }
            }

            MaxElevation = maxElevation;
            MinElevation = minElevation;
        }

        public BlockRect BlockRect { get; }

        public int MaxElevation { get; }

        public int MinElevation { get; }

        public byte IsHit(int x, int z, int y, out int blockStateIndex)
        {
            blockStateIndex = -1;

            // A column with no covering map reports no hit and leaves blockStateIndex at -1.
            if (GetShadowMap(new BlockPoint(x, z)) is not { } map)
                return 0;

            return map.IsHit(x, z, y, out blockStateIndex);
        }

        public int? GetMaxElevation(ChunkPoint chunkPoint)
        {
            // The tile is picked by the centre block of the chunk, so the whole chunk is answered
            // by the one map that holds its centre.
            if (GetShadowMap(chunkPoint.ToBlockRect(_worldMetrics).Center) is not { } map)
                return null;

            return map.GetMaxElevation(chunkPoint);
        }

        public bool IsAvailable(int x, int z, int y)
        {
            // Only the (x, z) column is tested against BlockRect and y is ignored, so this is true
            // even for columns whose tile has no map.
            return BlockRect.Contains(new BlockPoint(x, z));
        }
    }
}
