/*
 * A block-list row for one block state, labelled with its properties as a string, or with an empty
 * label when the helper returns null.
 */
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks;

public class StateItemViewModel(WorkspaceMap workspaceMap, IBlockState blockState) : BlockListItemBase(workspaceMap, blockState.Index)
{
    public IBlockState BlockState { get; } = blockState;

    public string DisplayName { get; } = BlockStateHelper.GetPropertiesAsString(blockState, true) ?? "";
}
