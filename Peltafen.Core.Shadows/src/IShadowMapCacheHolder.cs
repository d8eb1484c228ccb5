/*
 * Async-disposable holder offering cancellable preloading and a possibly null composite shadow
 * map.
 */
using Peltafen.Common;

namespace Peltafen.Core.Shadows;

public interface IShadowMapCacheHolder : IAsyncDisposable
{
	Task PreloadAsync(CancellationToken cancel);

	IRef<IShadowMap>? GetCompositeShadowMap();
}
