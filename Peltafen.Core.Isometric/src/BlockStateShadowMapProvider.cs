/*
 * Builds one shadow map per variant of a block state key, returning null when the params, model or
 * quads for that key are missing. Single-part variants whose textures are all opaque reuse shared
 * maps: an unrotated or right-angle-rotated full cube gets one map built at construction, and
 * other such variants get a map cached by model and rotation. Any other variant gets its own map
 * each time. EnsureSourcesGeneratedAsync prepares the three providers that GenerateEntry reads
 * from.
 */
using MathNet.Spatial.Euclidean;
using System.Collections.Concurrent;
using Peltafen.Common;
using Peltafen.Common.AsyncProviders;

namespace Peltafen.Core.Isometric;


public class BlockStateShadowMapProvider
    (MathNet.Spatial.Euclidean.UnitVector3D sunVector, BlockModelShadowMapMode shadowMapMode, IBlockStateModelProvider blockStateModelProvider, IBlockStateParamsProvider blockStateParamsProvider,  IBlockStateQuadsProvider blockStateQuadsProvider) 
    : AsyncFallbackProviderBase<BlockModelShadowMap[]>, IBlockStateShadowMapProvider
{
    readonly IBlockStateModelProvider _blockStateModelProvider = blockStateModelProvider;
    readonly IBlockStateParamsProvider _blockStateParamsProvider = blockStateParamsProvider;
    readonly IBlockStateQuadsProvider _blockStateQuadsProvider = blockStateQuadsProvider;
    /// <summary>
    /// Lazy wraps each Task because GetOrAdd may run its factory more than once under contention,
    /// but only one Lazy is stored, so each map is generated only once per key.
    /// </summary>
    readonly ConcurrentDictionary<OpaqueMapKey, Lazy<Task<BlockModelShadowMap>>> _opaqueModels = [];
    /// <summary>
    /// Computed once at construction from the generic opaque cube quads and shared by every
    /// qualifying variant, whatever its model.
    /// </summary>
    readonly BlockModelShadowMap _opaqueFullCube = BlockModelShadowMapGenerator.GetShadowMap(RenderQuadGenerator.OpaqueFullCube, sunVector, 2, BlockModelShadowMapMode.Bitmask);
    readonly MathNet.Spatial.Euclidean.UnitVector3D _sunVector = sunVector;
    readonly BlockModelShadowMapMode _shadowMapMode = shadowMapMode;

    protected override async Task<BlockModelShadowMap[]> GenerateEntry(int key)
    {
        var blockStateParams = _blockStateParamsProvider.GetItem(key);
        if(blockStateParams == null)
            return null;
        // Disposed when the method ends, after the loop, so the model stays valid across the
        // awaits below.
        using var modelRef = _blockStateModelProvider.GetItem(key);

        if(modelRef == null)
            return null;
        var model = modelRef.Item;
        var quads = _blockStateQuadsProvider.GetItem(key);
        if(quads == null)
            return null;
        // Entries stay null for variants skipped below.
        var shadowMaps = new BlockModelShadowMap[model.Variants.Length];
        for(var variantIndex = 0; variantIndex < model.Variants.Length; variantIndex++)
        {
            // Quads are indexed by the same variant index as the model.
            var quad = quads[variantIndex];
            if(quad == null)
                continue;

            var variant = model.Variants[variantIndex].Item;
            // Only an explicit false skips the variant.
            if(blockStateParams[variantIndex]!.HasShadowMap is false)
                continue;

            BlockModelShadowMap shadowMap;

            // A missing rotation counts as 0, so X null and Y 270 qualify, while Y 45 falls
            // through to the cached branch. A null texture or texture item fails the opacity
            // check.
            if(variant.Parts.Length == 1 && variant.Parts[0].Model.IsFullCube 
                && (variant.Parts[0].X ?? 0) % 90 == 0 && (variant.Parts[0].Y ?? 0) % 90 == 0 && (variant.Parts[0].Z ?? 0) % 90 == 0
                && variant.Textures.Values.All(t => t is { Item.IsOpaque: true }))
            {
                shadowMaps[variantIndex] = _opaqueFullCube;
            }
            else if (variant.Parts.Length == 1 && variant.Textures.Values.All(t => t is { Item.IsOpaque: true }))
            {
                // The key ignores textures, so the first variant seen with a given model and
                // rotation fixes the map for all later matches.
                var modelKey = new OpaqueMapKey(variant.Parts[0].Model, variant.Parts[0].X, variant.Parts[0].Y, variant.Parts[0].Z);
                shadowMaps[variantIndex] = await _opaqueModels.GetOrAdd(modelKey, k => new (() => Task.Run(() => BlockModelShadowMapGenerator.GetShadowMap(quad, _sunVector, 2, BlockModelShadowMapMode.Bitmask)))).Value.ConfigureAwait(false);
            }
            else
            {
                // Opaque textures need only a bitmask; the configured mode applies only when some
                // texture has transparency.
                var mode = BlockModelShadowMapMode.Bitmask;

                if(variant.Textures.Values.Any(t => t is { Item.HasTransparency: true }))
                {
                    mode = _shadowMapMode;
                }

                shadowMap = BlockModelShadowMapGenerator.GetShadowMap(quad, _sunVector, 2, mode);
                shadowMaps[variantIndex] = shadowMap;
            }
        }
        return shadowMaps;
    }

    private readonly record struct OpaqueMapKey(Model Model, int? X, int? Y, int? Z);

    public async Task EnsureSourcesGeneratedAsync(ReadOnlyMemory<int> keys)
    {
        await _blockStateModelProvider.EnsureGeneratedAsync(keys).ConfigureAwait(false);
        await _blockStateParamsProvider.EnsureGeneratedAsync(keys).ConfigureAwait(false);
        await _blockStateQuadsProvider.EnsureGeneratedAsync(keys).ConfigureAwait(false);
    }
}
