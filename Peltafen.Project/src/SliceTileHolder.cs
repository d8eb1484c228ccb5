/*
 * Wraps a SliceTile as an IDisposable; Dispose releases nothing.
 */
using System;
using Peltafen.Core.Tiles.Terrain.Slice;

namespace Peltafen.Project;

public class SliceTileHolder: IDisposable
{
    public required SliceTile SliceTile { get; init; }

    public void Dispose()
    {
    }
}
