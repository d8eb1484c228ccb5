/*
 * Builds one ambient occlusion map per variant of a block state, taking the variants from the
 * model provider and their quads from the quads provider. The two arrays are read index for index.
 * A single unrotated full cube with only opaque textures, and ambient occlusion not switched off,
 * shares one map rendered in the constructor. Any other single-part opaque variant gets a map
 * cached by model and rotation and rendered at most once on the thread pool. Every other variant
 * is rendered inline for each key.
 */
using SixLabors.ImageSharp; // Size
using System.Collections.Concurrent;
using Peltafen.Common.AsyncProviders;

namespace Peltafen.Core.Isometric;

/// <summary>
/// Faster handling for opaque models: a shared map for full cubes, and cached maps per model and rotation.
/// </summary>
public class BlockStateAmbientOcclusionMapProvider : AsyncFallbackProviderBase<AmbientOcclusionMap[]>, IBlockStateAmbientOcclusionMapProvider
{
    /// <summary>
    /// Same model with the same X/Y/Z rotation means the same cached map; a null rotation and a
    /// rotation of 0 are different keys.
    /// </summary>
    private readonly record struct OpaqueMapKey(Model Model, int? X, int? Y, int? Z);

    private readonly IsometricRenderParams _renderParams;
    private readonly IBlockStateModelProvider _blockStateModelProvider;
    private readonly IBlockStateQuadsProvider _blockStateQuadsProvider;
    private readonly Size _size;

    private readonly AmbientOcclusionMap _opaqueFullCube;
    /// <summary>
    /// If keys race, GetOrAdd may build extra Lazy wrappers, but only the stored one is ever read,
    /// and ExecutionAndPublication starts its task once.
    /// </summary>
    private readonly ConcurrentDictionary<OpaqueMapKey, Lazy<Task<AmbientOcclusionMap>>> _opaqueModels = [];

    public BlockStateAmbientOcclusionMapProvider(IsometricRenderParams renderParams, Size size, IBlockStateModelProvider blockStateModelProvider, IBlockStateQuadsProvider blockStateQuadsProvider)
    {
        _renderParams = renderParams;
        _size = size;
        _blockStateModelProvider = blockStateModelProvider;
        _blockStateQuadsProvider = blockStateQuadsProvider;

        // Rendered once so every qualifying full-cube variant can share this instance; a change to
        // it would show in all of them.
        IsometricBlockModelRenderer.GenerateAoMap(RenderQuadGenerator.OpaqueFullCube, _renderParams, _size.Width, _size.Height, out _opaqueFullCube);
    }

    protected override async Task<AmbientOcclusionMap[]> GenerateEntry(int key)
    {
        // The using scope spans the awaits below, so disposal happens only after the whole loop
        // has finished; a null model gives a null entry.
        using var blockState = _blockStateModelProvider.GetItem(key);
        if (blockState == null) return null;

        var variants = blockState.Item;
        var multipartResults = _blockStateQuadsProvider.GetItem(key);
        // The length comes from the quads array while variants.Variants is indexed by the same i,
        // so it must hold at least that many variants in the same order.
        var result = new AmbientOcclusionMap[multipartResults.Length];
        for (var i = 0; i < multipartResults.Length; i++)
        {
            var quads = multipartResults[i];
            var variant = variants.Variants[i].Item;

            // Matches exactly one part with no rotation on any axis. Null Textures count as none,
            // a null texture counts as not opaque, and a variant with no textures passes because
            // All is true on an empty sequence.
            if (variant.Parts is [{ X: null, Y: null, Z: null, Model.IsFullCube: true }] &&
                !variant.Parts.Any(m => m.Model.AmbientOcclusion == false) &&
                quads.Parts.SelectMany(p => p.Textures ?? []).All(t => t?.Item.IsOpaque ?? false))
            {
                result[i] = _opaqueFullCube;
                continue;
            }

            // Opaque full cubes with ambient occlusion off also land here. The cached map is
            // rendered from the quads of whichever key reaches the cache first; later keys with
            // the same model and rotation reuse it.
            if (variant.Parts.Length == 1 && quads.Parts.SelectMany(p => p.Textures ?? []).All(t => t?.Item.IsOpaque ?? false))
            {
                var modelRef = variant.Parts[0];
                var cacheKey = new OpaqueMapKey(modelRef.Model, modelRef.X, modelRef.Y, modelRef.Z);

                // run the renderer in a new task, once per cached opaque model
                var lazy = _opaqueModels.GetOrAdd(cacheKey, _ => new Lazy<Task<AmbientOcclusionMap>>(() => Task.Run(() =>
                {
                    // GenerateAoMap() may internally use parallelism
                    IsometricBlockModelRenderer.GenerateAoMap(quads, _renderParams, _size.Width, _size.Height, out var partResultValue);
                    return partResultValue;
                }), LazyThreadSafetyMode.ExecutionAndPublication));
                // A render failure is rethrown here, and the faulted task stays cached for that
                // model and rotation.
                result[i] = await lazy.Value.ConfigureAwait(false);
                continue;
            }

            // Multi-part or non-opaque variants are rendered directly for every key, with no
            // caching.
            IsometricBlockModelRenderer.GenerateAoMap(quads, _renderParams, _size.Width, _size.Height, out result[i]);
        }
        return result;
    }

    /// <summary>
    /// Forwards to the base class method of the same name.
    /// </summary>
    Task IBlockStateAmbientOcclusionMapProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys) => EnsureGeneratedAsync(keys);
}
