/*
 * Builds and caches the renderable quads of every block model for a key, one quad array per model.
 * GenerateEntry looks up the models, loads their textures into one dictionary shared by all of the
 * key's models, and converts each model's parts to quads. The loaded texture references are
 * disposed once the entry is built, whether building succeeds or fails. Textures held by the
 * cached quads are released only by Dispose, which walks every cached entry.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Textures;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public class CachingBlockModelQuadSource(
    IBlockModelSource blockModelSource,
    ITextureWithMetadataSource textureSource)
    : AsyncFallbackProviderBase<BlockModelQuad[][]>, IBlockModelQuadSource, IDisposable
{
    private readonly IBlockModelSource _blockModelSource = blockModelSource;
    private readonly ITextureWithMetadataSource _textureSource = textureSource;

    protected override async Task<BlockModelQuad[][]> GenerateEntry(int key)
    {
        var blockModels = _blockModelSource.GetItem(key);
        if (blockModels == null)
        {
            // A key with no models is cached as an empty array, not null.
            return [];
        }

        var loadedTextures = new ConcurrentDictionary<string, IRef<ITextureWithMetadata>?>();

        try
        {
            var quads = new BlockModelQuad[blockModels.Length][];
            var index = 0;

            foreach (var blockModel in blockModels)
            {
                await BlockModelRenderer
                    .LoadTextures(blockModel.Parts, loadedTextures, _textureSource)
                    .ConfigureAwait(false);

                quads[index] = BlockModelRenderer.GetQuads(blockModel.Parts, loadedTextures, null);
                index++;
            }

            return quads;
        }
        finally
        {
            foreach (var (_, value) in loadedTextures)
            {
                value?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        foreach (var (_, blockModelQuads) in GetItems())
        {
            foreach (var blockModelQuadArray in blockModelQuads)
            {
                foreach (var blockModelQuad in blockModelQuadArray)
                {
                    blockModelQuad.Texture?.Dispose();
                }
            }
        }
    }

    public Task EnsureSourcesGenerated(ReadOnlyMemory<int> blockStateIndices)
        => _blockModelSource.EnsureGenerated(blockStateIndices);
}
