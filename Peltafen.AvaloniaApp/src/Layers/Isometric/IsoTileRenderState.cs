using System.Buffers;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;
using Peltafen.Core.Isometric;
using Peltafen.Geometry;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

/// <summary>An isometric tile to draw: a tile's render state with what the isometric tile renderer keeps while it
/// gathers a zoomed-out tile from its native sub-tiles.</summary>
public class IsoTileRenderState(ImageTileRenderState state) : ITileToRender
{
    public Lazy<IRef<Image<Rgba32>>>? TempImage;
    public Lazy<IRef<IMemoryOwner<short>>>? TempHitTest;
    public int RenderedSubTileCount;
    public DateTime LastUpdate;

    public IRef<ITile> TileRef => state.TileRef;

    public IntPoint TileLocation => state.TileKey.ToTilePoint();

    /// <summary>
    /// Cancelling the wrapped state's token source cancels this tile too.
    /// </summary>
    public CancellationToken CancellationToken => state.CtsTokenSource.Token;

    public bool IsFinished { get; private set; }

    /// <summary>
    /// IsFinished becomes true before the wrapped state finishes, so it already reads true while
    /// that Finish task runs.
    /// </summary>
    public Task Finish()
    {
        IsFinished = true;
        return state.Finish();
    }
}
