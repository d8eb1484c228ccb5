using Avalonia;
using Avalonia.Platform;
using CommunityToolkit.HighPerformance;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.Tile.Caching;
using Peltafen.Common;
using Peltafen.Geometry;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Serilog;
using Peltafen.Allocation;

namespace Peltafen.AvaloniaApp.Layers.DebugTile;

public class DebugImageTileRenderer(int tileSize, ILogger logger) : ImageTileRenderer(logger)
{
    public Random Rng = new Random(0);

    public int TileSize { get; } = tileSize;

    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states)
    {
    }
}
