/*
 * Renders block-state ids into 64×64 top-down sprites and caches them. EnsureGenerated first has
 * the model provider prepare models for the requested ids. Then, for each id without a cached
 * image, it renders the first variant of that id's model and stores the sprite returned by the
 * shared sprite collection. GetBlockImage only reads that cache, so it returns null until
 * EnsureGenerated has completed for an id. Dispose releases the references cloned in the
 * constructor.
 */
using System.Collections.Concurrent;
using Nito.AsyncEx;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Common.AsyncProviders;
using Peltafen.Core.Isometric;
using Peltafen.Core.Textures;
using Peltafen.Level.Abstractions.BlockRegistry;

using ITextureWithMetadataSource = Peltafen.Core.Isometric.ITextureWithMetadataSource;

namespace Peltafen.Project.RenderImageProvider;

public class BlockRenderImageProvider : IBlockImageProvider, IDisposable
{
    private readonly IRef<ITextureWithMetadataSource> _textureSource;
    private IBlockRegistry _blockRegistry;
    private readonly IRef<IBlockStateModelProvider> _blockModelSource;
    /// <summary>
    /// Holds one AsyncLazy per id, so concurrent callers asking for the same id await a single
    /// shared render; finished results move to _blockStateImages, which is the only map
    /// GetBlockImage reads.
    /// </summary>
    private readonly ConcurrentDictionary<int, AsyncLazy<IMultiBlockImage>> _generators = new();
    private readonly ConcurrentDictionary<int, IMultiBlockImage> _blockStateImages = new();
    private readonly BlockImageSprites _blockImageSprites = new();


    public BlockRenderImageProvider(IRef<ITextureWithMetadataSource> textureSource, IBlockRegistry blockRegistry, IRef<IBlockStateModelProvider> blockModelSource)
    {
        _blockRegistry = blockRegistry;
        // Cloned references let this instance release its own handles in Dispose without affecting
        // the caller's.
        _blockModelSource = blockModelSource.Clone();
        _textureSource = textureSource.Clone();
    }

    public async Task EnsureGenerated(ReadOnlyMemory<int> blockStates)
    {
        // Awaited first so that GetItem below can find entries for these ids.
        await _blockModelSource.Item.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);

        for (var i = 0; i < blockStates.Span.Length; i++)
        {
            int block = blockStates.Span[i];
            if (_blockStateImages.ContainsKey(block))
            {
                continue; // Already Generated
            }
            // The model reference is disposed at the end of the iteration; the generator that uses
            // it is awaited before then.
            using var blockModel = _blockModelSource.Item.GetItem(block);
            if (blockModel == null)
            {
                continue;
            }

            // Blocks whose first variant has no parts get no image and stay absent from the cache,
            // so GetBlockImage keeps returning null for them.
            if (blockModel.Item.Variants[0].Item.Parts.Length == 0)
            {
                continue;
            }
            var generator = _generators.GetOrAdd(block, new AsyncLazy<IMultiBlockImage>(async () =>
            {
                using var img = new Image<Rgba32>(64, 64);
                
                await TopDownBlockModelRenderer.RenderTopDown(blockModel.Item.Variants[0].Item, img, destPixelX: 0, destPixelY: 0, 64,[], null, _textureSource.Item).ConfigureAwait(false);
                // When the default view yields no average colour, the same image is rendered again
                // from the North viewpoint before it is stored.
                var avg = ImageUtils.GetAverageColor(img);
                if (!avg.HasValue)
                {
                    await TopDownBlockModelRenderer.RenderTopDown(blockModel.Item.Variants[0].Item, img, destPixelX: 0, destPixelY: 0, 64, [], null, _textureSource.Item, viewPoint: Viewpoint.North).ConfigureAwait(false);
                    
                }
                return await _blockImageSprites.AddAsync(img).ConfigureAwait(false);
            }));
            // TryAdd keeps whichever result was stored first if another caller finished the same
            // id earlier.
            _blockStateImages.TryAdd(block, await generator.ConfigureAwait(false));
        }
    }

    public IMultiBlockImage? GetBlockImage(int blockState, int? biome)
    {
        // The biome argument plays no part in the lookup.
        if (_blockStateImages.TryGetValue(blockState, out var multiBlockImage))
        {
            return multiBlockImage;
        }
        
        return null;
    }

    public void Dispose()
    {
        _textureSource.Dispose();
        _blockModelSource.Dispose();
    }
}
