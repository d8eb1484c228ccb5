/*
 * Debug tile renderer whose render step takes the tile states and returns without drawing
 * anything.
 */
using System.Collections.Concurrent;
using Peltafen.Gui.Assets;
using Peltafen.Gui.Tiles;
using Peltafen.Gui.Tiling;

namespace Peltafen.AvaloniaApp.Layers.Debug;

public class DebugImageTileRenderer(int tileSize) : ImageTileRenderer
{
    /// <summary>
    /// Seed zero makes every run produce the same sequence.
    /// </summary>
    public Random Rng = new(0);

    public int TileSize { get; } = tileSize;

    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states)
    {
    }
}
