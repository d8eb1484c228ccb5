/*
 * Drives a level screen's top bar. It offers a CPU-count choice that stays in sync both ways with
 * GuiSettings, lists the dimensions of the current workspace level, and moves the map to the spawn
 * point, the player or a typed location. All subscriptions and commands are created in
 * OnInitializedAsync and collected in _disposables, which is disposed when the screen closes. The
 * three navigation commands are enabled only while MapViewModel is set, but they dereference
 * WorkspaceLevel without a check, so it must be assigned before they run.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaApp.Screens.Main;
using Peltafen.AvaloniaApp.Screens.Map;
using Peltafen.Geometry;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Project;
using System.Threading;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Caliburn.Micro;
using Peltafen.Level.Abstractions;

namespace Peltafen.AvaloniaApp.Screens.Level;

public partial class TopBarViewModel : Screen
{
    private readonly MultipleDisposable _disposables = [];

    [Reactive(SetModifier = AccessModifier.Private)]
    private List<string>? _availableDimensionIds;

    [Reactive]
    private string? _requestedDimensionId;

    [Reactive]
    private WorkspaceLevel? _workspaceLevel;

    [Reactive]
    private MapViewModel? _mapViewModel;

    [Reactive]
    private IBrowserConductor? _browserConductor;

    [Reactive]
    private string? _goToLocationText;

    [Reactive(SetModifier = AccessModifier.Private)]
    private ReactiveCommand<RxVoid, RxVoid> _goToLocationCommand = null!;

    public GuiSettings GuiSettings { get; }

    [Reactive(SetModifier = AccessModifier.Private)]
    private ReactiveCommand<RxVoid, RxVoid> _goToPlayerCommand = null!;

    [Reactive]
    public ReactiveCommand<RxVoid, RxVoid> GoToSpawnCommand { get; private set; } = null!;

    [Reactive]
    private ChunkProcessorCountItem? _chunkProcessorCount;

    public List<ChunkProcessorCountItem> ChunkProcessorCounts { get; private set; } = [];

    public TopBarViewModel(GuiSettings guiSettings)
    {
        GuiSettings = guiSettings;

        // The choices depend on the core count. For 8 cores the steps are 1 through 12, for 16
        // cores they are 2, 4 and on to 24, and for 32 cores they are 4, 8 and on to 32. "Max
        // CPU", whose value is null, is always added last.
        var processorCount = Environment.ProcessorCount;
        if (processorCount <= 12)
        {
            for (var count = 1; count <= 12; count++)
            {
                ChunkProcessorCounts.Add(new ChunkProcessorCountItem($"{count} CPU", count));
            }
        }
        else if (processorCount <= 24)
        {
            for (var count = 2; count <= 24; count += 2)
            {
                ChunkProcessorCounts.Add(new ChunkProcessorCountItem($"{count} CPU", count));
            }
        }
        else
        {
            for (var count = 4; count <= processorCount; count += 4)
            {
                ChunkProcessorCounts.Add(new ChunkProcessorCountItem($"{count} CPU", count));
            }
        }

        ChunkProcessorCounts.Add(new ChunkProcessorCountItem("Max CPU", null));
        // Reversing puts "Max CPU" first, followed by the largest counts, so First() below falls
        // back to "Max CPU".
        ChunkProcessorCounts.Reverse();

        // A stored null setting matches "Max CPU". A stored count that is not offered, such as 5
        // when only even counts are listed, also falls back to "Max CPU".
        ChunkProcessorCount = ChunkProcessorCounts.FirstOrDefault(i => i.Value == GuiSettings.ChunkProcessorCount) ?? ChunkProcessorCounts.First();
    }

    protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        await base.OnDeactivateAsync(close, cancellationToken);

        if (close)
        {
            // Closing disposes every subscription and command and drops the level and browser
            // references. Deactivating without closing keeps them all.
            _disposables.Dispose();
            WorkspaceLevel = null!;
            BrowserConductor = null!;
        }
    }

    protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
    {
        await base.OnInitializedAsync(cancellationToken);


        // These two subscriptions mirror each other. Selecting an item writes its value to the
        // settings. A settings value that is not in the list snaps the selection to "Max CPU",
        // which the first subscription then writes back as null.
        this.WhenAnyValue(x => x.ChunkProcessorCount)
            .SubscribePrimitives(i =>
            {
                GuiSettings.ChunkProcessorCount = i!.Value;
            })
            .DisposeWith(_disposables);

        this.WhenAnyValue(x => x.GuiSettings.ChunkProcessorCount)
            .SubscribePrimitives(c =>
            {
                ChunkProcessorCount = ChunkProcessorCounts.FirstOrDefault(i => i.Value == c) ?? ChunkProcessorCounts.First();
            })
            .DisposeWith(_disposables);

        this.WhenAnyValue(x => x.WorkspaceLevel)
            .SubscribePrimitives(workspaceLevel =>
            {
                if (workspaceLevel is null)
                {
                    AvailableDimensionIds = null;
                    RequestedDimensionId = null;
                    return;
                }

                // Switching levels refills the dimension list and clears any previously requested
                // dimension.
                AvailableDimensionIds = [.. workspaceLevel.World.EnumDimensionIds()];
                RequestedDimensionId = null;
            })
            .DisposeWith(_disposables);

        GoToSpawnCommand = ReactiveCommand.Create(() =>
        {
            GoToSpawn();
        }, this.WhenAnyValue(x => x.MapViewModel).Select(x => x is not null))
            .DisposeWith(_disposables);

        GoToPlayerCommand = ReactiveCommand.Create(() =>
        {
            GoToPlayer();
        }, this.WhenAnyValue(x => x.MapViewModel).Select(x => x is not null))
            .DisposeWith(_disposables);

        GoToLocationCommand = ReactiveCommand.Create(() =>
        {
            // A null text becomes an empty string and goes through the keyword checks and the
            // parser like any other input.
            var location = GoToLocationText?.Trim() ?? "";
            if (string.Equals(location, "spawn", StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(location, "s", StringComparison.InvariantCultureIgnoreCase))
            {
                GoToSpawn();
            }
            else if (string.Equals(location, "player", StringComparison.InvariantCultureIgnoreCase) ||
                     string.Equals(location, "p", StringComparison.InvariantCultureIgnoreCase))
            {
                GoToPlayer();
            }
            else
            {
                // Parsing uses the world's metrics. If it fails, the command returns without
                // focusing the map.
                var parsed = LocationParser.Parse(location, out var blockPoint, WorkspaceLevel!.World.WorldMetrics);
                if (!parsed)
                {
                    return;
                }

                MapViewModel!.MoveToBlock(blockPoint.ToPoint(), 300);
            }

            // This runs after GoToPlayer has returned its Task, which is not awaited. The map can
            // therefore be focused before a fallback player lookup finishes.
            MapViewModel!.FocusMap();
        }, this.WhenAnyValue(x => x.MapViewModel).Select(x => x is not null))
            .DisposeWith(_disposables);
    }

    private async Task GoToPlayer()
    {
        // The player location from the world properties is tried first. Only when it is missing
        // does the method fall back to the singleplayer_uuid stored in the level data.
        if (WorkspaceLevel!.World.Properties.PlayerProperties?.Location is { } location)
        {
            MapViewModel!.MoveToBlock(location.ToPoint(), 300);
            return;
        }

        var dataNbt = WorkspaceLevel.World.LevelDatNbt?.Find<IntArrayTag>("Data/singleplayer_uuid");

        // The UUID is rebuilt from four ints, each formatted as eight hex digits (1 becomes
        // "00000001"), and the 32 digits are joined for Guid to parse.
        if (dataNbt is { Value.Length: 4 })
        {
            var bytes = dataNbt.Value.Select(i => i.ToString("x8"));
            var uuid = new Guid(string.Join(default(string), bytes));

            // The player is looked up by the hyphenated "D" form of the UUID. If no player or
            // location is found, the map does not move.
            var player = await WorkspaceLevel.World.GetPlayer(uuid.ToString("D"));
            if (player?.Location is { } pLocation)
            {
                MapViewModel!.MoveToBlock(pLocation.ToPoint(), 300);
            }
        }
    }

    private void GoToSpawn()
    {
        // A world with no spawn position leaves the map where it is.
        if (WorkspaceLevel!.World.Properties.SpawnPosition is not { } spawn)
        {
            return;
        }

        MapViewModel!.MoveToBlock(spawn.ToPoint(), 300);
    }
}
