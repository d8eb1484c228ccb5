/*
 * Combines a grid of per-tile shadow maps into one shadow map that covers the whole tile
 * rectangle. The constructor unwraps each present reference into _shadowMaps and merges their
 * elevation ranges into one. Queries then pick the covering tile's map through GetShadowMap and
 * pass the call to it, answering with a miss or null where a tile has no map.
 */
using System;
using System.Linq;
using Peltafen.Common;
using Peltafen.Geometry;

namespace Peltafen.Core.Shadows
{
    public partial class CompositeShadowMap : IShadowMap, IDisposable
    {
        private readonly int _tileBlockSize;
        private readonly IntRect _tileRect;
        /// <summary>
        /// Indexed [x - Left, z - Top] relative to the tile rectangle; null marks a tile without a
        /// map.
        /// </summary>
        private readonly IRef<IShadowMap>?[,] _shadowMapRefs;
        private readonly IShadowMap?[,] _shadowMaps;
        private readonly WorldMetrics _worldMetrics;

        public CompositeShadowMap(IntRect tileRect, int tileBlockSize, IRef<IShadowMap>?[,] shadowMapRefs, WorldMetrics worldMetrics)
        {
            this._tileBlockSize = tileBlockSize;
            this._tileRect = tileRect;
            this._shadowMapRefs = shadowMapRefs;
            this._worldMetrics = worldMetrics;

            _shadowMaps = new IShadowMap?[shadowMapRefs.GetLength(0), shadowMapRefs.GetLength(1)];

            BlockRect = tileRect.ToBlockRect(_tileBlockSize);

            // Both bounds start at opposite extremes so the first present map sets them; if no
            // tile has a map they stay int.MinValue and int.MaxValue. Maps spanning 10..40 and
            // -5..20 give MinElevation -5 and MaxElevation 40.
            var maxElevation = int.MinValue;
            var minElevation = int.MaxValue;

            for (var x = 0; x < _tileRect.Width; x++)
            {
                for (var z = 0; z < _tileRect.Height; z++)
                {
                    if (_shadowMapRefs[x, z] is { } shadowMapRef)
                    {
                        var shadowMap = shadowMapRef.Item;
                        _shadowMaps[x, z] = shadowMap;

                        maxElevation = Math.Max(maxElevation, shadowMap.MaxElevation);
                        minElevation = Math.Min(minElevation, shadowMap.MinElevation);
                    }
                }
            }

            MaxElevation = maxElevation;
            MinElevation = minElevation;
        }

        public BlockRect BlockRect { get; }
        public int MaxElevation { get; }
        public int MinElevation { get; }

        public byte IsHit(int x, int y, int z, out int hitY)
        {
            // A point with no covering map reports 0 and leaves hitY at -1.
            hitY = -1;

            var shadowMap = GetShadowMap(new BlockPoint(x, y));
            if (shadowMap == null)
                return 0;

            return shadowMap.IsHit(x, y, z, out hitY);
        }

        public int? GetMaxElevation(ChunkPoint scanChunkPoint)
        {
            // The chunk's center block selects which tile's map answers for the whole chunk.
            var shadowMap = GetShadowMap(scanChunkPoint.ToBlockRect(_worldMetrics).Center);
            if (shadowMap == null)
                return null;

            return shadowMap.GetMaxElevation(scanChunkPoint);
        }

        public bool IsAvailable(int x, int y, int z)
        {
            return BlockRect.Contains(new BlockPoint(x, y));
        }
    }
}
