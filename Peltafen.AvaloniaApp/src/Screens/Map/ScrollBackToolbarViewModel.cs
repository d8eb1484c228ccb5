using Avalonia;
using Peltafen.AvaloniaControls.Extensions;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;

namespace Peltafen.AvaloniaApp.Screens.Map;

// Offers a way back while the view shows nothing of the world.
public partial class ScrollBackToolbarViewModel : ReactiveObject
{
    public ScrollBackToolbarViewModel(MapViewModel mapViewModel)
    {
        var bounds = mapViewModel.WorkspaceMap.BoundsRegionRect.ToBlockRect(mapViewModel.WorldMetrics);
        var worldRect = new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        mapViewModel.Map.WhenAnyValue(x => x.ContentViewport)
            .SubscribePrimitives(v => IsVisible = v.ContentRect.Width > 0 && !v.ContentRect.Intersects(worldRect));
        ScrollBackCommand = ReactiveCommand.Create(() => mapViewModel.MoveToBlock(bounds.Center.ToPoint(), 300));
    }

    [Reactive]
    public partial bool IsVisible { get; private set; }

    public ReactiveCommand<RxVoid, RxVoid> ScrollBackCommand { get; }
}
