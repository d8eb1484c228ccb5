using System.ComponentModel;
using Avalonia.Media;

namespace Peltafen.AvaloniaControls.Map.Model;

public interface ITile : INotifyPropertyChanged, IDisposable
{
    TileKey TileKey { get; }
    int TileSize { get; }
    int TileX { get; }
    int TileZ { get; }
    int ZoomLevel { get; }

    /// <summary>The image shown for the tile; tiles without an image show none.</summary>
    IImage? Image => null;

    /// <summary>False while the tile's content is still being made.</summary>
    bool IsFinished => true;
}
