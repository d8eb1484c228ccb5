/*
 * Builds one hit-test map per variant of a block state, pairing variants from the model provider
 * with quads from the quads provider by index. Each map is a float buffer of three values per
 * pixel that the renderer fills. A single unrotated full cube with only opaque textures shares one
 * buffer rendered in the constructor. Other single-part opaque variants share a buffer cached by
 * model and rotation and rendered once on the thread pool. Every other variant gets a fresh buffer
 * for each key.
 */
using SixLabors.ImageSharp; // Size
using System.Collections.Concurrent;
using Peltafen.Common.AsyncProviders;

namespace Peltafen.Core.Isometric;

/// <summary>
/// Faster handling for opaque models: a shared map for full cubes, and cached maps per model and rotation.
/// </summary>
public class BlockStateHitTestMapProvider : AsyncFallbackProviderBase<float[][]>, IBlockStateHitTestMapProvider
{
    /// <summary>
    /// Same model with the same X/Y/Z rotation means the same cached buffer; null and 0 are
    /// different rotations.
    /// </summary>
    private readonly record struct OpaqueMapKey(Model Model, int? X, int? Y, int? Z);

    private readonly IsometricRenderParams _renderParams;
    private readonly IBlockStateModelProvider _blockStateModelProvider;
    private readonly IBlockStateQuadsProvider _blockStateQuadsProvider;
    private readonly Size _size;

    private readonly float[] _opaqueFullCube;
    /// <summary>
    /// Only the Lazy stored by GetOrAdd is read, so each cache key starts one render task even when
    /// keys race.
    /// </summary>
    private readonly ConcurrentDictionary<OpaqueMapKey, Lazy<Task<float[]>>> _opaqueModels = [];

    public BlockStateHitTestMapProvider(IsometricRenderParams renderParams, Size size, IBlockStateModelProvider blockStateModelProvider, IBlockStateQuadsProvider blockStateQuadsProvider)
    {
        _renderParams = renderParams;
        _size = size;
        _blockStateModelProvider = blockStateModelProvider;
        _blockStateQuadsProvider = blockStateQuadsProvider;

        // Three floats per pixel, so a 32 by 32 sprite needs 3072 floats; the renderer writes into
        // this buffer rather than allocating one.
        _opaqueFullCube = new float[size.Width * size.Height * 3];
        IsometricBlockModelRenderer.GenerateHitMap(RenderQuadGenerator.OpaqueFullCube, _renderParams, _size.Width, _size.Height, _opaqueFullCube.AsMemory());
    }

    protected override async Task<float[][]> GenerateEntry(int key)
    {
        // Disposal waits until after the awaits below; a null model gives a null entry.
        using var blockState = _blockStateModelProvider.GetItem(key);
        if (blockState == null) return null;

        var variants = blockState.Item;
        var multipartResults = _blockStateQuadsProvider.GetItem(key);
        // Sized from the quads array, while variants.Variants is read at the same indices.
        var result = new float[multipartResults.Length][];
        for (var i = 0; i < multipartResults.Length; i++)
        {
            var quads = multipartResults[i];
            var variant = variants.Variants[i].Item;

            // Exactly one unrotated full-cube part. Unlike the ambient occlusion provider, the
            // model's AmbientOcclusion flag is not checked here. A variant with no textures
            // passes, since All is true on an empty sequence.
            if (variant.Parts is [{ X: null, Y: null, Z: null, Model.IsFullCube: true }] &&
                quads.Parts.SelectMany(p => p.Textures ?? []).All(t => t?.Item.IsOpaque ?? false))
            {
                // The shared buffer is handed to every such entry, so writing to one result
                // changes them all.
                result[i] = _opaqueFullCube;
                continue;
            }

            // The cached buffer is rendered from the quads of whichever key reaches the cache
            // first; later keys with the same model and rotation reuse it.
            if (variant.Parts.Length == 1 && quads.Parts.SelectMany(p => p.Textures ?? []).All(t => t?.Item.IsOpaque ?? false))
            {
                var modelRef = variant.Parts[0];
                var cacheKey = new OpaqueMapKey(modelRef.Model, modelRef.X, modelRef.Y, modelRef.Z);

                // run the renderer in a new task, once per cached opaque model
                var lazy = _opaqueModels.GetOrAdd(cacheKey, _ => new Lazy<Task<float[]>>(() => Task.Run(() =>
                {
                    // GenerateHitMap() may internally use parallelism
                    var partResultValue = new float[_size.Width * _size.Height * 3];
                    IsometricBlockModelRenderer.GenerateHitMap(quads, _renderParams, _size.Width, _size.Height, partResultValue.AsMemory());
                    return partResultValue;
                }), LazyThreadSafetyMode.ExecutionAndPublication));
                // A render failure is rethrown here, and the faulted task stays cached for that
                // key.
                result[i] = await lazy.Value.ConfigureAwait(false);
                continue;
            }

            // Multi-part or non-opaque variants get their own buffer, rendered on the calling
            // thread for every key.
            var partResult = new float[_size.Width * _size.Height * 3];
            IsometricBlockModelRenderer.GenerateHitMap(quads, _renderParams, _size.Width, _size.Height, partResult.AsMemory());
            result[i] = partResult;
        }
        return result;
    }

    /// <summary>
    /// Forwards to the base class method of the same name.
    /// </summary>
    Task IBlockStateHitTestMapProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys) => EnsureGeneratedAsync(keys);
}
