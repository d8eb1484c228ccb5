/*
 * Wraps another isometric block image source and caches its output per block state index through
 * the keyed provider base class. Each entry is generated once with hit-test and tint buffers, plus
 * a shadow map unless that state is marked shadowless. Callers receive clones of the cached
 * reference. Dispose releases every cached entry and then the wrapped source.
 */
using MathNet.Spatial.Euclidean;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Tiles.Terrain.Slice;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public class CachingIsometricBlockImageSource : AsyncFallbackProviderBase<RefHolder<BlockImagesWithHitTest>>,
    IIsometricBlockImageSource, IDisposable
{
    private readonly IRef<IIsometricBlockImageSource> _source;
    private readonly UnitVector3D? _sunVector;
    private readonly ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockStateSettingsProvider;

    public CachingIsometricBlockImageSource(
        IRef<IIsometricBlockImageSource> source,
        UnitVector3D? sunVector,
        ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider)
    {
        _sunVector = sunVector;
        _sliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        // Cloned so that this cache holds its own reference to the source, which Dispose releases.
        _source = source.Clone();
    }

    public void Dispose()
    {
        foreach (var (_, item) in  GetItems())
        {
            item?.Ref.Dispose();
        }
        _source.Dispose();
    }

    public Task EnsureSourcesGenerated(int blockStateIndex) =>
        _source.Item.EnsureSourcesGenerated(blockStateIndex);

    public IRef<BlockImagesWithHitTest>? GetImageAndHitTest(
        int blockStateIndex,
        bool provideHitTest,
        bool provideTintIndexBuffer,
        bool provideShadowMap,
        UnitVector3D? sunVector = null)
    {
        // The result reflects the options fixed in GenerateEntry rather than this call's flags or
        // sunVector.
        var result = GetItem(blockStateIndex);
        return result?.Ref.Clone();
    }

    protected override Task<RefHolder<BlockImagesWithHitTest>> GenerateEntry(int key)
    {
        var blockStateSettings = _sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(key);

        // The source is called synchronously and its result is wrapped in a completed task.
        // Missing settings count as not shadowless, so a shadow map is requested.
        return Task.FromResult(RefHolder<BlockImagesWithHitTest>.Create(_source.Item.GetImageAndHitTest(
            key,
            provideHitTest: true,
            provideTintIndexBuffer: true,
            provideShadowMap: blockStateSettings?.IsIsoShadowless != true,
            sunVector: _sunVector)));
    }
}
