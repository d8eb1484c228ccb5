/*
 * Keeps a sidebar list of the level's registered blocks, filtered by search terms and an
 * unstyled-only flag, with expandable rows for each block's states. Initialization wires throttled
 * reloads on filter or activation changes, clipboard copy commands, and buffered subscriptions to
 * the block registry's added-block and added-state streams. Each path first ensures tag
 * associations and styles exist for the affected indexes off the UI thread, then posts its list
 * changes to the UI thread. A reload version counter discards results from reloads that were
 * overtaken. WorkspaceMap must be set before initialization, and every subscription and command is
 * disposed when the screen closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI.Primitives;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Caliburn.Micro;
using DialogHostAvalonia;
using ReactiveUI.Primitives.Disposables;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks
{
    public partial class BlockListViewModel : Screen
    {
        private readonly IClipboard _clipboard;
        /// <summary>
        /// Holds the subscriptions and commands created in OnInitializedAsync; it is disposed only
        /// on a closing deactivation.
        /// </summary>
        private readonly MultipleDisposable _disposables = new();
        /// <summary>
        /// Raised by each ReloadBlocks call; a finished reload publishes its items only if its
        /// number is still the latest.
        /// </summary>
        private int _reloadVersion;

        public BlockListViewModel(IClipboard clipboard)
        {
            _clipboard = clipboard;
            DisplayName = "Blocks";
            Title = "Material.CubeOutline";
            BlockImageSize = 30;
        }

        [Reactive] public partial int BlockImageSize { get; set; }
        [Reactive] public partial ICommand CopyBlockStateNameCommand { get; private set; }
        [Reactive] public partial ICommand CopyBlockNameCommand { get; private set; }
        [Reactive] public partial ICommand CopyBlockNamesCommand { get; private set; }
        [Reactive] public partial ICommand CopyBlockNamesAndColorValuesCommand { get; private set; }
        [Reactive] public partial BlockListItemBase? SelectedListItem { get; set; }
        [Reactive] public partial AvaloniaList<ReactiveObject>? ListItems { get; set; }
        [Reactive] public partial string Title { get; set; }
        [Reactive] public partial WorkspaceMap? WorkspaceMap { get; set; }
        [Reactive] public partial string? SearchText { get; set; }
        [Reactive] public partial ICommand ToggleStatesCommand { get; private set; }
        [Reactive] public partial bool UnstyledBlocksOnly { get; set; }


        /// <summary>
        /// A plain deactivation keeps the subscriptions alive. The registry subscriptions drop
        /// events while IsActive is false, and the reload that runs on reactivation picks those
        /// blocks up.
        /// </summary>
        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);

            if (close)
            {
                _disposables.Dispose();
            }
        }

        /// <summary>
        /// The list is dropped before the base close runs, so a closed screen holds no row view
        /// models.
        /// </summary>
        public override async Task TryCloseAsync(bool? dialogResult = null)
        {
            ListItems = null;
            await base.TryCloseAsync(dialogResult);
        }

        /// <summary>
        /// WorkspaceMap has to be assigned before the screen is first activated, because the
        /// registry subscriptions below read it at this point.
        /// </summary>
        protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializedAsync(cancellationToken);

            if (WorkspaceMap == null)
            {
                throw new InvalidOperationException("WorkspaceMap is null");
            }

            // WhenAnyValue emits once on subscribe, so the first reload happens as soon as the
            // screen is active. The 30 ms throttle on the main thread folds a burst of keystrokes
            // into a single reload.
            this.WhenAnyValue(x => x.SearchText, x => x.UnstyledBlocksOnly, x => x.IsActive)
                .Throttle(TimeSpan.FromMilliseconds(30), RxSchedulers.MainThreadScheduler)
                .SubscribePrimitives(x =>
                {
                    if (IsActive)
                    {
                        // The registry scan and style generation run on the thread pool; when
                        // reloads overlap, only the most recently started one is published.
                        Task.Run(ReloadBlocks);
                    }
                })
                .DisposeWith(_disposables);

            ToggleStatesCommand = ReactiveCommand
                .Create<BlockItemViewModel>(ToggleStates)
                .DisposeWith(_disposables);

            CopyBlockNameCommand = ReactiveCommand
                .CreateFromTask<BlockItemViewModel, RxVoid>(async v =>
                {
                    await _clipboard.SetTextAsync(v.Block.Name);
                    return default;
                })
                .DisposeWith(_disposables);

            CopyBlockNamesCommand = ReactiveCommand
                .CreateFromTask<RxVoid, RxVoid>(async _ =>
                {
                    // Copies only block rows, one name per line in list order; expanded state rows
                    // are skipped by OfType.
                    await _clipboard.SetTextAsync(string.Join("\n",
                        ListItems!.OfType<BlockItemViewModel>().Select(i => i.Block.Name)));
                    return default;
                })
                .DisposeWith(_disposables);

            CopyBlockNamesAndColorValuesCommand = ReactiveCommand
                .CreateFromTask<RxVoid, RxVoid>(async _ =>
                {
                    // Each line reads "name = colour", using the base colour of the first state's
                    // overground style. If there is no style, ColorToCss returns null and the line
                    // ends after "= ".
                    await _clipboard.SetTextAsync(string.Join("\n",
                        ListItems!.OfType<BlockItemViewModel>().Select(i => i.Block.Name + " = " +
                                                                            ColorToCss(WorkspaceMap!.MapEngine!.StyleProvider
                                                                                .GetOvergroundStyle(i.Block
                                                                                    .GetBlockStates().First().Index)
                                                                                ?.BaseColor))));
                    return default;
                })
                .DisposeWith(_disposables);

            CopyBlockStateNameCommand = ReactiveCommand
                .CreateFromTask<StateItemViewModel, RxVoid>(async v =>
                {
                    // Produces the block name followed by its state properties in square brackets.
                    await _clipboard.SetTextAsync(
                        $"{v.BlockState.Block.Name}[{BlockStateHelper.GetPropertiesAsString(v.BlockState, false)}]");
                    return default;
                })
                .DisposeWith(_disposables);

            // Blocks added while active are gathered into one-second windows. Buffer also emits
            // empty lists on each tick, so BlocksAdded can run with nothing to add.
            WorkspaceMap.WorkspaceDimension.WorkspaceLevel.World.Registry.BlockRegistry.BlockAdded
                .Where(b => IsActive)
                .Buffer(TimeSpan.FromSeconds(1))
                .SubscribePrimitives(b =>
                {
                    var _ = Task.Run(() => BlocksAdded(b));
                })
                .DisposeWith(_disposables);

            WorkspaceMap.WorkspaceDimension.WorkspaceLevel.World.Registry.BlockRegistry.BlockStateAdded
                .Where(b => IsActive)
                .Buffer(TimeSpan.FromSeconds(1))
                .SubscribePrimitives(s =>
                {
                    var _ = Task.Run(() => BlockStatesAdded(s));
                })
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Opaque colours become "#rrggbb" by keeping the first six characters of ImageSharp's
        /// RRGGBBAA hex string. Other colours become rgba with alpha scaled to 0–1. For example, A
        /// = 128 gives 128/255 ≈ 0.502, formatted as "0.5". The invariant culture keeps the decimal
        /// point a dot in every locale.
        /// </summary>
        private static string? ColorToCss(Rgba32? color)
        {
            if (!color.HasValue)
            {
                return null;
            }

            if (color.Value.A == 255)
            {
                return "#" + color.Value.ToHex()[..6];
            }

            return "rgba(" + color.Value.R + ", " + color.Value.G + ", " + color.Value.B + ", " +
                   (color.Value.A / 255.0f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Inserts blocks by invariant-culture name. State rows are skipped while scanning, and the
        /// new row lands just before the first block row that sorts after it, so an expanded block
        /// keeps its state rows. Example: for [a, a-state, c], adding "b" skips a and a-state,
        /// stops at c (index 2) and gives [a, a-state, b, c]. A block that sorts last is appended
        /// because i reaches Count. Indexes already present as block rows are skipped.
        /// </summary>
        private void AddBlocks(IList<int> blocks)
        {
            if (ListItems == null)
            {
                ListItems = new AvaloniaList<ReactiveObject>();
            }

            var existingItems = ListItems;

            var newBlocks = blocks
                .Where(b => !existingItems.OfType<BlockItemViewModel>().Any(v => v.Block.Index == b))
                .Select(b => WorkspaceMap!.WorkspaceDimension.WorkspaceLevel.World.Registry.BlockRegistry.GetBlock(b));

            foreach (var newBlock in newBlocks)
            {
                var item = new BlockItemViewModel(WorkspaceMap!, newBlock);

                var i = 0;

                for (; i < ListItems.Count; i++)
                {
                    var existingListItem = ListItems[i] as BlockItemViewModel;

                    if (existingListItem == null)
                    {
                        continue;
                    }

                    if (string.Compare(newBlock.Name, existingListItem.Block.Name, StringComparison.InvariantCulture) < 0)
                    {
                        break;
                    }
                }

                ListItems.Insert(i, item);
            }
        }

        /// <summary>
        /// Nothing happens until a reload has built the list. The states are grouped by owning
        /// block, and each found block row refreshes its state count. New state rows are inserted
        /// only when that block is expanded, meaning the row right after it is a state row.
        /// </summary>
        private void AddBlockStates(IList<IBlockState> blockStates)
        {
            if (ListItems == null)
            {
                return;
            }

            var groupedPerBlock = blockStates
                .GroupBy(s => s.Block, s => s)
                .ToList();

            foreach (var g in groupedPerBlock)
            {
                var blockViewModel = ListItems.OfType<BlockItemViewModel>().FirstOrDefault(v => v.Block == g.Key);

                if (blockViewModel == null)
                {
                    continue;
                }

                blockViewModel.RefreshBlockStateCount();
                
                var blockViewModelIndex = ListItems.IndexOf(blockViewModel);

                // This returns from the whole method, so groups after this one are left
                // unprocessed.
                if (blockViewModelIndex < 0)
                {
                    return;
                }

                if (blockViewModelIndex >= ListItems.Count - 1
                    || ListItems[blockViewModelIndex + 1] is not StateItemViewModel)
                {
                    continue;
                }

                foreach (var state in g)
                {
                    // Checks every state row in the list, so a state that is already shown is
                    // never added twice.
                    var exists = ListItems
                        .OfType<StateItemViewModel>()
                        .Any(v => v.BlockState == state);

                    if (exists)
                    {
                        continue;
                    }

                    var insertIndex = blockViewModelIndex + 1;

                    var name = BlockStateHelper.GetPropertiesAsString(state, true);

                    // Starts just after the block row and walks its state rows. It stops at the
                    // first state row whose display name sorts after the new one, or at the first
                    // row that is not a state row, which keeps the block's states sorted and
                    // contiguous.
                    for (; insertIndex < ListItems.Count; insertIndex++)
                    {
                        var existingListItem = ListItems[insertIndex] as StateItemViewModel;

                        if (existingListItem == null)
                        {
                            break;
                        }

                        if (string.Compare(name, existingListItem.DisplayName, StringComparison.InvariantCulture) < 0)
                        {
                            break;
                        }
                    }

                    ListItems.Insert(insertIndex, new StateItemViewModel(WorkspaceMap!, state));
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool. Tag associations and styles are generated before filtering,
        /// because MatchesSearch reads styles when UnstyledBlocksOnly is set. LevelEngine and
        /// MapEngine are optional here, and each missing engine's step is skipped.
        /// </summary>
        private async Task<RxVoid> BlocksAdded(IList<IBlock> blocks)
        {
            if (WorkspaceMap == null)
            {
                throw new InvalidOperationException("WorkspaceMap is null");
            }

            var blockIndexes = blocks.Select(b => b.Index).ToArray();
            var blockStateIndexes = blocks.SelectMany(b => b.GetBlockStates().Select(bs => bs.Index)).ToArray();

            if (WorkspaceMap.LevelEngine != null)
            {
                await WorkspaceMap.LevelEngine.BlockTagAssociations
                    .EnsureGenerated(blockIndexes);

                await WorkspaceMap.LevelEngine.BlockStateTagNameAssociations
                    .EnsureGenerated(blockStateIndexes);
            }

            if (WorkspaceMap.MapEngine != null)
            {
                await WorkspaceMap.MapEngine.StyleProvider.EnsureAccessible(
                    blockIndexes,
                    blockStateIndexes,
                    null,
                    true);
            }

            var blocksToAdd = blocks
                .Where(MatchesSearch)
                .Select(b => b.Index)
                .ToArray();

            // Only the computed indexes cross to the UI thread; AddBlocks resolves them and
            // changes ListItems there.
            Dispatcher.UIThread.Post(() => { AddBlocks(blocksToAdd); });

            return default;
        }

        /// <summary>
        /// Regenerates data for every state of each affected block, not only the newly added
        /// states. The length checks skip the engine calls when a buffer window was empty.
        /// </summary>
        private async Task<RxVoid> BlockStatesAdded(IList<IBlockState> blockStates)
        {
            var blocks = blockStates.Select(s => s.Block).Distinct().ToArray();
            var blockIndexes = blocks.Select(s => s.Index).ToArray();
            var stateIndexes = blocks.SelectMany(b => b.GetBlockStates().Select(bs => bs.Index)).ToArray();

            if (blockIndexes.Length > 0)
            {
                await WorkspaceMap!.LevelEngine!.BlockTagAssociations
                    .EnsureGenerated(blockIndexes);
            }

            if (stateIndexes.Length > 0)
            {
                await WorkspaceMap!.LevelEngine!.BlockStateTagNameAssociations
                    .EnsureGenerated(stateIndexes);
            }

            if (blockIndexes.Length > 0 || stateIndexes.Length > 0)
            {
                await WorkspaceMap!.MapEngine!.StyleProvider.EnsureAccessible(
                    blockIndexes,
                    stateIndexes,
                    null,
                    true);
            }

            // Filtering uses the owning block, so a state is kept exactly when its block passes
            // the current search and style filter.
            var blockStatesToAdd = blockStates
                .Where(s => MatchesSearch(s.Block))
                .ToArray();

            Dispatcher.UIThread.Post(() => { AddBlockStates(blockStatesToAdd); });

            return default;
        }

        /// <summary>
        /// Both conditions must hold. The trimmed search is split on spaces, and every term must
        /// appear case-insensitively somewhere in the name. For example, "oak log" matches
        /// "stripped_oak_log" but not "oak_planks". A blank search matches everything. When
        /// UnstyledBlocksOnly is set, only blocks that HasStyle rejects pass.
        /// </summary>
        private bool MatchesSearch(IBlock block)
        {
            var searchText = SearchText?.Trim() ?? string.Empty;

            return
                (
                    string.IsNullOrWhiteSpace(searchText)
                    ||
                    searchText
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .All(s => block.Name.Contains(s, StringComparison.InvariantCultureIgnoreCase))
                )
                &&
                (
                    !UnstyledBlocksOnly
                    ||
                    !HasStyle(block)
                );
        }

        /// <summary>
        /// True only if every state has a non-empty overground style, with a missing style counted
        /// as empty. One unstyled state therefore makes the whole block unstyled. A block with no
        /// states counts as styled, because All is true on an empty set.
        /// </summary>
        private bool HasStyle(IBlock block)
        {
            return block
                .GetBlockStates()
                .All(bs => !(WorkspaceMap!.MapEngine!.StyleProvider.GetOvergroundStyle(bs.Index)?.IsEmpty ?? true));
        }

        private async Task ReloadBlocks()
        {
            // The version is taken before any work starts, so a later call always gets a higher
            // number even if it finishes first.
            var version = Interlocked.Increment(ref _reloadVersion);
            AvaloniaList<ReactiveObject>? items = null;

            await Task.Run(async () =>
            {
                var blocks = WorkspaceMap!.WorkspaceDimension.WorkspaceLevel.World.Registry.BlockRegistry
                    .GetBlocks()
                    .Where(MatchesSearch)
                    .OrderBy(b => b.Name)
                    .ToArray();

                var blockIndexes = blocks.Select(b => b.Index).ToArray();

                var stateIndexes = blocks
                    .SelectMany(b => b.GetBlockStates().Select(bs => bs.Index))
                    .ToArray();

                await WorkspaceMap.LevelEngine!.BlockTagAssociations
                    .EnsureGenerated(blockIndexes);

                await WorkspaceMap.LevelEngine!.BlockStateTagNameAssociations
                    .EnsureGenerated(stateIndexes);

                await WorkspaceMap.MapEngine!.StyleProvider.EnsureAccessible(
                    blockIndexes,
                    stateIndexes,
                    null,
                    true);

                // Only collapsed block rows are built, so any expanded states disappear after a
                // reload.
                items = new AvaloniaList<ReactiveObject>(
                    blocks.Select(b => new BlockItemViewModel(WorkspaceMap, b)));
            });

            Dispatcher.UIThread.Post(() =>
            {
                // A reload that started after this one has already raised _reloadVersion; in that
                // case this result is dropped even if it arrived last.
                if (version == Volatile.Read(ref _reloadVersion))
                {
                    ListItems = items;
                }
            });
        }

        /// <summary>
        /// The block counts as expanded when the row right after it is a state row. Collapsing
        /// removes the contiguous run of state rows that follows it. For example, with a block at
        /// 4, states at 5 and 6 and a block at 7, total becomes 2 and RemoveRange(5, 2) runs.
        /// </summary>
        private void ToggleStates(BlockItemViewModel v)
        {
            if (ListItems == null)
            {
                return;
            }

            var index = ListItems.IndexOf(v);    

            if (index < 0)
            {
                return;
            }

            if (index < ListItems.Count - 1 && ListItems[index + 1] is StateItemViewModel) // Collapse
            {
                var total = 0;

                while (index + total + 1 < ListItems.Count && ListItems[index + total + 1] is StateItemViewModel)
                {
                    total++;
                }

                ListItems.RemoveRange(index + 1, total);
            }
            else
            {
                // Expanding inserts only states that have at least one property, sorted by their
                // property string, directly below the block row.
                var items = v.Block
                    .GetBlockStates()
                    .Where(s => s.Properties.Count > 0)
                    .OrderBy(s => BlockStateHelper.GetPropertiesAsString(s, true))
                    .Select(s => new StateItemViewModel(WorkspaceMap!, s));

                ListItems.InsertRange(index + 1, items);
            }
        }
    }
}
