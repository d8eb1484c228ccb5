/*
 * Disposable shadow map queried by world coordinates for hits, availability and elevation bounds.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Shadows;

public interface IShadowMap : IDisposable
{
	int MaxElevation { get; }

	int MinElevation { get; }

	byte IsHit(int wx, int wy, int wz, out int hitZ);

	int? GetMaxElevation(ChunkPoint cp);

	bool IsAvailable(int wx, int wy, int wz);
}
