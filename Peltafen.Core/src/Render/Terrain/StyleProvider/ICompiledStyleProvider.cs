/*
 * Lists compiled style references for a block index and offers an async step that makes one block
 * accessible.
 */
using Peltafen.Core.Render.Terrain.StyleGenerator;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public interface ICompiledStyleProvider
{
    IReadOnlyList<CompiledStyleRef> GetStyleSources(int block);
    Task EnsureAccessible(int block);
}
