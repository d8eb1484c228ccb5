/*
 * Block data source variant that answers a true or false value per block point.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightBlockBoolDataSource : IHighlightBlockDataSource
{
    bool GetValue(BlockPoint blockPoint);
}
