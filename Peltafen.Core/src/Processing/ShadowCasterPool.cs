/*
 * Caches one shadow caster per zoom level 0 to 5, built on a background task on first request and
 * shared by later requests. Callers each receive a cloned reference to the shared caster. The sun
 * direction is computed once from the altitude and direction angles.
 */
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using System.Collections.Concurrent;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Core.BlockModelRender;
using Peltafen.Core.Render.Terrain;

namespace Peltafen.Core.Processing;

public class ShadowCasterPool : IDisposable
{
    private readonly UnitVector3D _sunAngle;
    private readonly bool _shadowOpacitySmoothing;
    private readonly WorldMetrics _worldMetrics;
    private readonly IBlockModelShadowMapSource _blockShadowMapSource;
    private readonly ConcurrentDictionary<int, Lazy<Task<IRef<ShadowCaster>>>> _shadowCasters = new();
    private bool _useXzOffset;

    public ShadowCasterPool(double sunAltitudeAngle, double sunDirectionAngle, bool shadowOpacitySmoothing, WorldMetrics worldMetrics, IBlockModelShadowMapSource blockShadowMapSource, bool useXzOffset)
    {
        _shadowOpacitySmoothing = shadowOpacitySmoothing;
        _sunAngle = GetSunAngle(sunAltitudeAngle, sunDirectionAngle);
        _worldMetrics = worldMetrics;
        _blockShadowMapSource = blockShadowMapSource;
        _useXzOffset = useXzOffset;
    }

    public UnitVector3D SunAngle => _sunAngle;

    /// <summary>
    /// Altitude is negated and clamped to -85..-12 (45 gives -45, 5 gives -12). Direction becomes
    /// (-(180 - a)) % 360, sign-preserving (90 gives -90, 270 gives 90). +X is tilted about Z,
    /// turned about Y, then negated.
    /// </summary>
    public static UnitVector3D GetSunAngle(double sunHeightAngle, double sunAngle)
    {
        sunHeightAngle = Math.Min(-12, Math.Max(-85, -sunHeightAngle));
        sunAngle = (-(180 - sunAngle)) % 360;

        var sunDirectionVector = UnitVector3D.Create(1, 0, 0, Double.PositiveInfinity);
        sunDirectionVector = sunDirectionVector.Rotate(UnitVector3D.ZAxis, Angle.FromDegrees(sunHeightAngle));
        sunDirectionVector = sunDirectionVector.Rotate(UnitVector3D.YAxis, Angle.FromDegrees(sunAngle));

        return sunDirectionVector.Negate();
    }

    public async Task<IRef<ShadowCaster>> GetShadowCasterAsync(int zoomLevel)
    {
        if (zoomLevel < 0)
        {
            throw new ArgumentException("zoomLevel must be >= 0");
        }

        if (zoomLevel > 5)
        {
            throw new ArgumentException("zoomLevel must be <= 5");
        }

        // GetOrAdd may build two Lazy wrappers in a race, but only the stored one's Value is read,
        // and ExecutionAndPublication runs its factory once. The caster uses size 256 and scale 1
        // << zoomLevel, from 1 to 32.
        var shadowCasterRef = await _shadowCasters.GetOrAdd(zoomLevel, _ => new Lazy<Task<IRef<ShadowCaster>>>(() =>
            {
                return Task.Run(() =>
                {
                    var shadowCaster = RefCountable.Create(new ShadowCaster(_sunAngle, 256, 1 << zoomLevel, _shadowOpacitySmoothing, _worldMetrics, _blockShadowMapSource));

                    return shadowCaster.Value;
                });
            }, LazyThreadSafetyMode.ExecutionAndPublication)
        ).Value.ConfigureAwait(false);

        // The pool keeps the original reference, and each caller gets its own clone to dispose.
        return shadowCasterRef.Clone();
    }

    public void Dispose()
    {
        foreach (var lazyKeyValuePair in _shadowCasters)
        {
            if (lazyKeyValuePair.Value.IsValueCreated)
            {
                // Disposes only casters whose task ran to completion, even if it completes later;
                // zoom levels never requested are skipped.
                lazyKeyValuePair.Value.Value.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
            }
        }
    }
}
