/*
 * Builds and caches one shadow map per block model of a key, cast along a fixed rayVector.
 * Generation first ensures that the key's block models and slice settings exist. It then loads
 * textures and projects each model. Disposing the source disposes both IRef sources passed to it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using MathNet.Spatial.Euclidean;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Textures;
using Peltafen.Core.Tiles.Terrain.Slice;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public class CachingBlockModelShadowMapSource(
    IRef<ITextureWithMetadataSource> textureSource,
    IRef<IBlockModelSource> blockModelSource,
    ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
    UnitVector3D rayVector,
    BlockModelShadowMapMode shadowMapMode)
    : AsyncFallbackProviderBase<BlockModelShadowMap[]>, IBlockModelShadowMapSource, IDisposable
{
    public void Dispose()
    {
        textureSource.Dispose();
        blockModelSource.Dispose();
    }

    protected override async Task<BlockModelShadowMap[]> GenerateEntry(int key)
    {
        await blockModelSource.Item.EnsureGenerated(new[] {key}).ConfigureAwait(false);
        await sliceGeneratorBlockStateSettingsProvider.EnsureGenerated(new[] {key})
            .ConfigureAwait(false);

        var blockModels = blockModelSource.Item.GetItem(key);

        if (blockModels == null)
        {
            // Callers get null, not an empty array, both for a key without models and for a block
            // state marked IsIsoShadowless.
            return null!;
        }

        if (sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(key)?.IsIsoShadowless ??
            false)
        {
            return null!;
        }

        var loadedTextures = new ConcurrentDictionary<string, IRef<ITextureWithMetadata>?>();

        try
        {
            var shadowMaps = new BlockModelShadowMap[blockModels.Length];
            var index = 0;

            foreach (var blockModel in blockModels)
            {
                await BlockModelRenderer
                    .LoadTextures(blockModel.Parts, loadedTextures, textureSource.Item)
                    .ConfigureAwait(false);

                // The requested mode drops to Bitmask when no loaded texture has transparency. The
                // dictionary is shared across the loop, so textures from earlier models of the
                // same key also count. A model whose dictionary is still empty gets Bitmask.
                var mode = shadowMapMode;
                if (!loadedTextures.Any(t => t.Value!.Value.Item.HasTransparency))
                {
                    mode = BlockModelShadowMapMode.Bitmask;
                }

                shadowMaps[index] = BlockModelRenderer.GetShadowMap(
                    blockModel.Parts,
                    rayVector,
                    loadedTextures,
                    2,
                    mode: mode);

                index++;
            }

            return shadowMaps;
        }
        finally
        {
            // Texture references are released after all maps are built, or on failure. The shadow
            // maps keep only their own arrays, not the textures.
            foreach (var (_, value) in loadedTextures)
            {
                value?.Dispose();
            }
        }
    }
}
