/*
 * Groups the params, combined image and optional shadow map providers for isometric rendering,
 * adds one batch generation call over block state ids, and is disposable.
 */
using System;
using System.Threading.Tasks;

namespace Peltafen.Core.Isometric;

public interface IIsometricContext : IDisposable
{
	IBlockStateParamsProvider ParamsProvider { get; }

	IBlockStateCombinedImageProvider CombinedProvider { get; }

	IBlockStateShadowMapProvider? ShadowMapProvider { get; }

	Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStateIds);
}
