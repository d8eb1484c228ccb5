/*
 * Builds textured render quads for every variant of a block state. Untextured quads are computed
 * per model part and cached in _partQuads by model, rotation and UvLock, so a part repeated across
 * block states is generated once. The variant's textures are then applied by
 * RenderQuadGenerator.GetQuadsWithTextures.
 */
using Peltafen.Common;
using Peltafen.Common.AsyncProviders;
using Peltafen.Allocation;
using SixLabors.ImageSharp;
using System.Collections.Concurrent;

namespace Peltafen.Core.Isometric;

public class BlockStateQuadsProvider :
    AsyncFallbackProviderBase<MultipartRenderQuadsWithTextures[]>,
    IBlockStateQuadsProvider
{
    private readonly IBlockStateModelProvider _blockStateModelProvider;

    /// <summary>
    /// The variant's textures are not in the key, so cached geometry is shared whatever textures a
    /// variant binds.
    /// </summary>
    private readonly record struct PartKey(
        Model Model,
        int? X, int? Y, int? Z,
        bool? UvLock);

    private readonly ConcurrentDictionary<PartKey, Lazy<Task<RenderQuads>>> _partQuads = new();
    public BlockStateQuadsProvider(IBlockStateModelProvider blockStateModelProvider)
    {
        _blockStateModelProvider = blockStateModelProvider;
    }

    protected override async Task<MultipartRenderQuadsWithTextures[]> GenerateEntry(int key)
    {
        using IRefC<RandomVariants<BlockStateModel>>? resource = _blockStateModelProvider.GetItem(key);
        if (resource is null)
            return null;

        RandomVariants<BlockStateModel> random = resource.Item;

        var quads = new MultipartRenderQuadsWithTextures[random.Variants.Length];
        for (int i = 0; i < random.Variants.Length; i++)
        {
            BlockStateModel model = random.Variants[i].Item;

            using IArrayPoolMemoryOwner<RenderQuads> renderQuadsPool =
                Allocator<RenderQuads>.Shared.Allocate(model.Parts.Length);
            // Parts are awaited one after another, and each result lands in the pooled buffer at
            // the part's own index.
            for (int p = 0; p < model.Parts.Length; p++)
            {
                ModelReference part = model.Parts[p];
                // The factory may be invoked more than once under contention, but only one Lazy is
                // stored. PublicationOnly may let racing readers each start a Task.Run, keeping
                // the first finished result. The lambda captures part, which matches the key built
                // from it.
                RenderQuads quads1 = await _partQuads.GetOrAdd(
                    new PartKey(part.Model, part.X, part.Y, part.Z, part.UvLock),
                    k => new Lazy<Task<RenderQuads>>(
                        () => Task.Run(() => RenderQuadGenerator.GetQuads(part)),
                        LazyThreadSafetyMode.PublicationOnly)).Value
                            .ConfigureAwait(false);
                renderQuadsPool.Memory.Span[p] = quads1;
            }
            // The pooled buffer is returned when this loop iteration ends, after
            // GetQuadsWithTextures has been given its ArraySegment.
            quads[i] = RenderQuadGenerator.GetQuadsWithTextures(renderQuadsPool.ArraySegment, model.Textures);
        }
        return quads;
    }
    Task IBlockStateQuadsProvider.EnsureGeneratedAsync(ReadOnlyMemory<int> keys)
    {
        return EnsureGeneratedAsync(keys);
    }
}
