using System;
using Peltafen.Geometry;

namespace Peltafen.Core.Shadows
{
    public partial class CompositeShadowMap
    {
        // the shadow map of the tile that holds the block, null outside the tiles or where a tile has none
        private IShadowMap? GetShadowMap(BlockPoint blockPoint)
        {
            // Floor on a double rounds negative blocks down. With tile size 16, block X -1 gives
            // -0.0625, which floors to -1: the tile left of zero, not tile 0.
            var x = (int)Math.Floor(blockPoint.X / (double)_tileBlockSize) - _tileRect.Left;
            var z = (int)Math.Floor(blockPoint.Z / (double)_tileBlockSize) - _tileRect.Top;
            return x >= 0 && z >= 0 && x < _tileRect.Width && z < _tileRect.Height ? _shadowMaps[x, z] : null;
        }

        // the composite owns the refs it was given
        public void Dispose()
        {
            foreach (var shadowMapRef in _shadowMapRefs)
                shadowMapRef?.Dispose();
        }
    }
}
