/*
 * Merges the image, hit-test, ambient occlusion, tint index and illumination providers from the
 * context into one combined image per variant of a block state. Only the image provider is
 * required. A null optional provider leaves its field null in every result. All work is
 * synchronous, and the array is wrapped in a completed task.
 */
using Peltafen.Common.AsyncProviders;

namespace Peltafen.Core.Isometric;

public class BlockStateCombinedImageProvider : AsyncFallbackProviderBase<BlockStateCombinedImage[]>, IBlockStateCombinedImageProvider
{
    private readonly IsometricContext _isometricContext;

    public BlockStateCombinedImageProvider(IsometricContext isometricContext)
    {
        _isometricContext = isometricContext;
    }

    protected override Task<BlockStateCombinedImage[]> GenerateEntry(int key)
    {
        var imageArray = _isometricContext.ImageProvider.GetItem(key);
        // With no image array for the key, the other providers are never queried.
        if (imageArray == null) return Task.FromResult<BlockStateCombinedImage[]>(null);

        var hitTestBufferArray = _isometricContext.HitTestMapProvider?.GetItem(key);
        var ambientOcclusionMapArray = _isometricContext.AmbientOcclusionMapProvider?.GetItem(key);
        var tintIndexImageArray = _isometricContext.TintIndexMapProvider?.GetItem(key);
        var illuminationMapArray = _isometricContext.IlluminationMapProvider?.GetItem(key);

        var numBlocks = imageArray.Length;

        // Each optional array must line up index for index with the images; a length mismatch
        // throws rather than pairing a layer with the wrong variant.
        if (hitTestBufferArray != null && hitTestBufferArray.Length != numBlocks) throw new InvalidOperationException();
        if (ambientOcclusionMapArray != null && ambientOcclusionMapArray.Length != numBlocks) throw new InvalidOperationException();
        if (tintIndexImageArray != null && tintIndexImageArray.Length != numBlocks) throw new InvalidOperationException();
        if (illuminationMapArray != null && illuminationMapArray.Length != numBlocks) throw new InvalidOperationException();

        var blockStateCombinedImages = new BlockStateCombinedImage[numBlocks];
        for (var i = 0; i < numBlocks; i++)
        {
            // A variant without an image gets a null entry even if other layers exist for it;
            // images [a, null] give [combined a, null].
            blockStateCombinedImages[i] = imageArray[i] == null ? null : new BlockStateCombinedImage
            {
                Width = _isometricContext.SpriteSize.Width,
                Height = _isometricContext.SpriteSize.Height,
                Image = imageArray[i],
                AmbientOcclusionMap = ambientOcclusionMapArray?[i],
                HitTestBuffer = hitTestBufferArray?[i],
                IlluminationMap = illuminationMapArray?[i],
                TintIndexBuffer = tintIndexImageArray?[i],
            };
        }
        return Task.FromResult(blockStateCombinedImages);
    }

    /// <summary>
    /// Forwards to the base class method of the same name.
    /// </summary>
    Task IBlockStateCombinedImageProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys) => EnsureGeneratedAsync(keys);
}
