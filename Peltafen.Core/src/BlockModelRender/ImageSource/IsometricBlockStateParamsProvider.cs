/*
 * Derives and caches rendering flags for each block state from the block model source. A state
 * gets one IsometricBlockStateParams per model, with IsFullCube set when any part is a full cube
 * and AmbientOcclusion set when any part has it true or unset. Results are stored in a BucketArray
 * indexed by block state, where null means not generated yet.
 */
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Common;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public class IsometricBlockStateParams
{
    public bool IsFullCube { get; init; }
    public bool AmbientOcclusion { get; init; }
}

public class IsometricBlockStateParamsProvider : IIsometricBlockStateParamsProvider, IDisposable
{
    private const int MaxBucketCount = 256;
    private readonly BucketArray<IsometricBlockStateParams[]?> _array = new(MaxBucketCount);
    private readonly IRef<IBlockModelSource> _blockModelSource;

    public IsometricBlockStateParamsProvider(IRef<IBlockModelSource> blockModelSource)
    {
        _blockModelSource = blockModelSource.Clone();
    }

    /// <summary>
    /// A state with no models still gets one entry with both flags false, so callers reading the
    /// first entry find one.
    /// </summary>
    private IsometricBlockStateParams[] Generate(int blockStateIndex)
    {
        var blockModels = _blockModelSource.Item.GetItem(blockStateIndex);
        if (blockModels == null)
        {
            return new[]
            {
                new IsometricBlockStateParams { IsFullCube = false, AmbientOcclusion = false },
            };
        }

        var @params = new IsometricBlockStateParams[blockModels.Length];
        for (var i = 0; i < blockModels.Length; i++)
        {
            var blockModel = blockModels[i];
            var isFullCube = blockModel.Parts.Any(m => m.IsFullCube);
            var ambientOcclusion = blockModel.Parts.Any(m => m.AmbientOcclusion ?? true);
            @params[i] = new IsometricBlockStateParams
            {
                IsFullCube = isFullCube,
                AmbientOcclusion = ambientOcclusion,
            };
        }

        return @params;
    }

    public IsometricBlockStateParams[]? Get(int blockStateIndex)
    {
        // The bucket is created before the read, so the first call for any index reads null and
        // generates the entry.
        _array.EnsureBucketCreatedForIndex(blockStateIndex);
        var result = _array[blockStateIndex];
        if (result != null)
        {
            return result;
        }

        result = Generate(blockStateIndex);
        _array[blockStateIndex] = result;
        return result;
    }

    public void Dispose()
    {
        _blockModelSource.Dispose();
    }
}
