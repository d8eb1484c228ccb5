/*
 * Defines a point of interest (two coordinates and an id) and a view model that presents it as a
 * map marker. Whenever Poi changes, the constructor's subscription copies the id into Name and
 * starts loading a fixed marker image into Image. ContentLocation turns X and Z into the map's
 * plane point.
 */
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Caliburn.Micro;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using Peltafen.AvaloniaApp.Services;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaApp.Layers;

public class HytalePoi
{
    public required double X { get; set; }

    public required double Z { get; set; }

    public required string Id { get; set; }
}

public partial class HytalePoiViewModel : ViewAware, IHaveLocation
{
    private readonly MultipleDisposable _disposables = new();
    private MarkerImageProvider _markerImageProvider;

    public HytalePoiViewModel(MarkerImageProvider markerImageProvider)
    {
        _markerImageProvider = markerImageProvider;

        this.WhenAnyValue(x => x.Poi)
            .SubscribePrimitives(p =>
            {
                Name = p?.Id;
                // Started without being awaited, so Name updates at once while Image is set later,
                // when the load completes.
                LoadImageAsync(p);
            })
            .DisposeWith(_disposables);
    }

    /// <summary>
    /// With no Poi set this is the origin (0, 0), and Z becomes the point's Y.
    /// </summary>
    public Point ContentLocation => Poi != null ? new Point(Poi.X, Poi.Z) : default;

    [Reactive]
    public partial IImage? Image { get; private set; }

    [Reactive]
    public partial HytalePoi Poi { get; set; }

    [Reactive]
    public partial string Name { get; private set; }

    private async Task LoadImageAsync(HytalePoi? poi)
    {
        // A null poi clears the image, and ConfigureAwait(true) resumes on the captured context
        // before Image is assigned.
        Image =
            poi != null
                ? await _markerImageProvider.GetImageAsync("hytale.teleport.png").ConfigureAwait(true)
                : null;
    }
}
