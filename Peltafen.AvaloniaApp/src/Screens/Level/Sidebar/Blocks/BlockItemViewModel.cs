/*
 * A block-list row for a whole block: it shows the icon and colour of the block's first state and
 * counts the states that carry properties, which are the ones the list expands into.
 */
using ReactiveUI.SourceGenerators;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks;

public partial class BlockItemViewModel : BlockListItemBase
{
    /// <summary>
    /// The block needs at least one state, because First throws on an empty list.
    /// </summary>
    public BlockItemViewModel(WorkspaceMap workspaceMap, IBlock block)
        : base(workspaceMap, block.GetBlockStates().First().Index)
    {
        Block = block;
        RefreshBlockStateCount();
    }

    public IBlock Block { get; }

    [Reactive] public partial int BlockStateCount { get; private set; }

    [Reactive] public partial bool HasBlockStates { get; private set; }

    // the states that differ by properties (those the list expands to)
    public void RefreshBlockStateCount()
    {
        BlockStateCount = Block.GetBlockStates().Count(s => s.Properties.Count > 0);
        HasBlockStates = BlockStateCount > 0;
    }
}
