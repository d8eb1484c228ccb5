using System.Threading;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Level.Registry.Biomes;

namespace Peltafen.Core.Isometric
{
    /// <summary>
    /// Work node (task) to render an isometric tile, of any size, at a given workspace position
    /// </summary>
    public interface ITileToRender
    {
        IntPoint TileLocation { get; } 

        /// <summary>
        /// Each work node exposes a token through which rendering of that tile can be cancelled.
        /// </summary>
        CancellationToken CancellationToken { get; }
    }
}
