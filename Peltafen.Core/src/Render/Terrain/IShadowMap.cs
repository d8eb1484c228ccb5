/*
 * Disposable shadow map queried by point, with elevation bounds, an availability test, and a
 * nullable maximum elevation per chunk.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Common;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain;

public interface IShadowMap : IDisposable
{
    public int MaxElevation { get; }
    public int MinElevation { get; }
    /// <summary>
    /// Coordinates come in the order x, z, y, with height last; the hit result is a byte, and the
    /// block state index is returned through the out parameter.
    /// </summary>
    byte IsHit(int x, int z, int y, out int blockStateIndex);
    int? GetMaxElevation(ChunkPoint chunkPoint);
    bool IsAvailable(int x, int z, int y);
}
