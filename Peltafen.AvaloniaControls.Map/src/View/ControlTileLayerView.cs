/*
 * Creates each tile's control by passing the tile reference to a factory given at construction, so
 * the caller of the constructor decides what a tile looks like.
 */
using System;
using Avalonia.Controls;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.View;

public class ControlTileLayerView : ControlTileLayerViewBase
{
    private readonly Func<Common.IRef<ITile>, Control> _controlFunc;

    public ControlTileLayerView(IMap map, ILayer layer, Func<Common.IRef<ITile>, Control> controlFunc) : base(map, layer)
    {
        _controlFunc = controlFunc;
    }

    /// <summary>
    /// The factory runs on every call; nothing is cached here.
    /// </summary>
    protected override Control CreateTileControl(Common.IRef<ITile> tile)
    {
        return _controlFunc.Invoke(tile);
    }
}
