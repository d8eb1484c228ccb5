/*
 * Builds a per-variant tint index map for a block state key, sized to the constructor's width and
 * height. It returns null when the model is missing or no variant has a part with a tint index.
 * Otherwise only variants that have quads and a tinted part get a filled buffer, and the rest stay
 * null.
 */
using SixLabors.ImageSharp;
using System.Collections.Concurrent;
using Peltafen.Common;
using Peltafen.Common.AsyncProviders;

namespace Peltafen.Core.Isometric;


public class BlockStateTintIndexMapProvider
    (IsometricRenderParams renderParams, SixLabors.ImageSharp.Size size , IBlockStateModelProvider blockStateModelProvider, IBlockStateQuadsProvider blockStateQuadsProvider) 
    : AsyncFallbackProviderBase<byte[][]>, IBlockStateTintIndexMapProvider
{
    readonly IsometricRenderParams _renderParams = renderParams;
    readonly IBlockStateModelProvider _blockStateModelProvider = blockStateModelProvider;
    readonly IBlockStateQuadsProvider _blockStateQuadsProvider = blockStateQuadsProvider;
    readonly ConcurrentDictionary<OpaqueMapKey, Lazy<Task<byte[]>>> _opaqueModels = [];
    readonly ConcurrentDictionary<Model, Lazy<Task<byte[]>>> _opaqueFullCubeModels = [];
    readonly SixLabors.ImageSharp.Size _size = size;

    protected override async Task<byte[][]> GenerateEntry(int key)
    {
        using var modelRef = _blockStateModelProvider.GetItem(key);
        if(modelRef == null)
            return null;
        var model = modelRef.Item;

        // Returning null here spares callers an array in which every entry would be null.
        if(model.Variants.All(v => !v.Item.Parts.Any(p => p.Model.HasTintIndex)))
        {
            // If none do
            return null;
        }

        // Quads may be null, in which case every variant is skipped and an array of nulls is
        // returned.
        var quads = _blockStateQuadsProvider.GetItem(key);
        var tintIndexes = new byte[model.Variants.Length][];
        for (int variantIndex = 0; variantIndex < model.Variants.Length; variantIndex++)
        {
            var variant = model.Variants[variantIndex].Item;
            var quad = quads?[variantIndex];
            if(quad == null)
                continue;

            if(variant.Parts.Any(p => p.Model.HasTintIndex))
            {
                // One byte per pixel; a 32 by 32 size gives a 1024-byte buffer that
                // GenerateTintIndexMap writes into.
                tintIndexes[variantIndex] = new byte[_size.Width * _size.Height];
                IsometricBlockModelRenderer.GenerateTintIndexMap(quad, _renderParams, _size.Width, _size.Height, tintIndexes[variantIndex]);
            }
        }
        return tintIndexes;
    }

    private readonly record struct OpaqueMapKey(Model Model, int? X, int? Y, int? Z);
}
