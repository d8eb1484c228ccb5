using Peltafen.Common;
using Peltafen.Common.AsyncProviders;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Project.GamePacks.Hytale.Model;

namespace Peltafen.Project.GamePacks.Hytale;

public class HytalePackItemSource(IReadOnlyList<IRef<HytaleAssetPack>> packs, IBlockRegistry blockRegistry) : AsyncFallbackProviderBase<Item>, IHytaleItemSource
{
    // the items of all packs by id, a later pack overriding an earlier one; the block of a block state names its item
    private readonly Lazy<Task<Dictionary<string, Item>>> _items = new(async () =>
    {
        var items = new Dictionary<string, Item>();
        foreach (var pack in packs)
            foreach (var (id, item) in await pack.Item.GetItems().ConfigureAwait(false))
                items[id] = item;
        return items;
    });

    /// <summary>
    /// The block name of the state is the item id, and an id no pack defines yields null. The item
    /// map is built once, on first use, and shared by later calls.
    /// </summary>
    protected override async Task<Item?> GenerateEntry(int blockState)
        => (await _items.Value.ConfigureAwait(false)).GetValueOrDefault(blockRegistry.GetBlockState(blockState).Block.Name);
}
