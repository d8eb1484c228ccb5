/*
 * Computes an isometric illumination map for each random variant of a block state, using the model
 * provider to inspect the variant and the quads provider for its geometry. Each variant takes one
 * of three paths. A single unrotated opaque full cube whose ambient occlusion is not disabled
 * reuses the one map prebuilt in the constructor. Any other single-part opaque variant shares a
 * map cached per model and rotation in _opaqueModels. Everything else is rendered afresh. All maps
 * use the render params, size and sun vector given at construction.
 */
using Peltafen.Common;
using Peltafen.Common.AsyncProviders;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace Peltafen.Core.Isometric;

public class BlockStateIlluminationMapProvider :
    AsyncFallbackProviderBase<IsometricIlluminationMap[]>,
    IBlockStateIlluminationMapProvider
{
    private readonly IsometricRenderParams _renderParams;
    private readonly IBlockStateModelProvider _blockStateModelProvider;
    private readonly IBlockStateQuadsProvider _blockStateQuadsProvider;
    private readonly Size _size;
    private readonly IsometricIlluminationMap _opaqueFullCube;
    private readonly UnitVector3D _sunVector;

    /// <summary>
    /// Cache key for single-part opaque maps: the model plus the part's X, Y and Z rotations. The
    /// variant's textures and UvLock are not in it, so the map under a key is built from the quads
    /// of whichever variant first reaches it.
    /// </summary>
    private readonly record struct OpaqueMapKey(
        Model Model,
        int? X, int? Y, int? Z);

    private readonly ConcurrentDictionary<OpaqueMapKey, Lazy<Task<IsometricIlluminationMap>>> _opaqueModels = new();
    public BlockStateIlluminationMapProvider(
        IsometricRenderParams renderParams,
        Size size,
        IBlockStateModelProvider blockStateModelProvider,
        UnitVector3D sunVector,
        IBlockStateQuadsProvider blockStateQuadsProvider)
    {
        _renderParams = renderParams;
        _size = size;
        _blockStateModelProvider = blockStateModelProvider;
        _sunVector = sunVector;
        _blockStateQuadsProvider = blockStateQuadsProvider;

        // Rendered once per provider from the generic opaque cube quads, not from any block's own
        // quads; every variant on the simple path gets this same instance.
        IsometricBlockModelRenderer.GenerateIlluminationMap(
            RenderQuadGenerator.OpaqueFullCube,
            _renderParams,
            _size.Width, _size.Height,
            _sunVector,
            out IsometricIlluminationMap opaqueFullCube);
        _opaqueFullCube = opaqueFullCube;
    }
    protected override async Task<IsometricIlluminationMap[]> GenerateEntry(int key)
    {
        using IRefC<RandomVariants<BlockStateModel>>? resource = _blockStateModelProvider.GetItem(key);
        // A missing model, or missing quads below, yields null instead of an array.
        if (resource is null)
            return null;
        RandomVariants<BlockStateModel> random = resource.Item;

        MultipartRenderQuadsWithTextures[]? quadsVariants = _blockStateQuadsProvider.GetItem(key);
        if (quadsVariants is null)
            return null;

        // One map per model variant; quadsVariants is read with the same index, so it needs at
        // least as many entries as Variants.
        IsometricIlluminationMap[] illuminationMaps = new IsometricIlluminationMap[random.Variants.Length];
        for (int i = 0; i < random.Variants.Length; i++)
        {
            BlockStateModel blockStateModel = random.Variants[i].Item;
            MultipartRenderQuadsWithTextures quads = quadsVariants[i];
            // True when every texture slot of every part is present and opaque; parts with null
            // Textures add nothing, so a variant with no textures at all counts as opaque, since
            // All over an empty sequence is true.
            bool opaque = quads.Parts.SelectMany(p => p.Textures ?? []).All(t => t.HasValue && t.Value.Item.IsOpaque);

            if (opaque &&
                blockStateModel.Parts.Length == 1 &&
                blockStateModel.Parts[0].X is null &&
                blockStateModel.Parts[0].Y is null &&
                blockStateModel.Parts[0].Z is null &&
                blockStateModel.Parts[0].Model.IsFullCube &&
                !blockStateModel.Parts.Any(p => p.Model.AmbientOcclusion == false))
            {
                // simple case: 1 unrotated full cube part with opaque textures
                illuminationMaps[i] = _opaqueFullCube;
                continue;
            }

            if (opaque && blockStateModel.Parts.Length == 1)
            {
                ModelReference part = blockStateModel.Parts[0];
                // GetOrAdd may call its factory more than once under contention but stores one
                // Lazy. Reading Value starts the Task.Run; PublicationOnly may let racing readers
                // each start one, keeping the first finished result. Concurrent block states with
                // the same key then await one shared task.
                illuminationMaps[i] = await _opaqueModels
                    .GetOrAdd(
                        new OpaqueMapKey(
                            part.Model,
                            part.X, part.Y, part.Z),
                        k => new Lazy<Task<IsometricIlluminationMap>>(
                            () => Task.Run(() =>
                            {
                                IsometricBlockModelRenderer.GenerateIlluminationMap(
                                    quads,
                                    _renderParams,
                                    _size.Width, _size.Height,
                                    _sunVector,
                                    out IsometricIlluminationMap opaqueMap);
                                return opaqueMap;
                            }),
                            LazyThreadSafetyMode.PublicationOnly)).Value.ConfigureAwait(false);
                continue;
            }

            // Multi-part or non-opaque variants are rendered inline on every call, with no caching
            // and no Task.Run.
            IsometricBlockModelRenderer.GenerateIlluminationMap(
                quads,
                _renderParams,
                _size.Width, _size.Height,
                _sunVector,
                out IsometricIlluminationMap illuminationMap);
            illuminationMaps[i] = illuminationMap;
        }

        return illuminationMaps;
    }
    Task IBlockStateIlluminationMapProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys)
    {
        return EnsureGeneratedAsync(keys);
    }
}
