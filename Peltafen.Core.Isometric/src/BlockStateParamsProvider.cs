/*
 * Derives per-variant flags for a block state from its model parts, with no rendering: one
 * BlockStateParams is filled for each variant the model provider returns.
 */
using Peltafen.Common;
using Peltafen.Common.AsyncProviders;
using System.Linq;

namespace Peltafen.Core.Isometric;

/// <summary>
/// HasShadowMap has a setter and can change after construction, while the other two flags are fixed
/// at init.
/// </summary>
public class BlockStateParams
{
    public required bool AmbientOcclusion { get; init; }
    public required bool IsFullCube { get; init; }
    public bool HasShadowMap { get; set; }
}

public class BlockStateParamsProvider :
    AsyncFallbackProviderBase<BlockStateParams[]>,
    IBlockStateParamsProvider
{
    private readonly IBlockStateModelProvider _blockStateModelProvider;

    public BlockStateParamsProvider(IBlockStateModelProvider blockStateModelProvider)
    {
        _blockStateModelProvider = blockStateModelProvider;
    }
    protected override Task<BlockStateParams[]> GenerateEntry(int key)
    {
        using IRefC<RandomVariants<BlockStateModel>>? resource = _blockStateModelProvider.GetItem(key);
        // A missing model yields null rather than an empty array.
        if (resource is null)
            return Task.FromResult<BlockStateParams[]>(null);
        RandomVariants<BlockStateModel> random = resource.Item;

        var result = new BlockStateParams[random.Variants.Length];
        for (int i = 0; i < random.Variants.Length; i++)
        {
            BlockStateModel model = random.Variants[i].Item;

            // A part counts toward ambient occlusion unless its model sets it to false explicitly,
            // so null counts as on; HasShadowMap starts equal to AmbientOcclusion. With zero
            // parts, Any gives false and All gives true, making the variant a full cube without
            // ambient occlusion.
            result[i] = new()
            {
                AmbientOcclusion = model.Parts.Any(p => p.Model.AmbientOcclusion != false),
                HasShadowMap = model.Parts.Any(p => p.Model.AmbientOcclusion != false),
                IsFullCube = model.Parts.All(p => p.Model.IsFullCube)
            };
        }
        return Task.FromResult(result);
    }

    Task IBlockStateParamsProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys)
    {
        return EnsureGeneratedAsync(keys);
    }
}
