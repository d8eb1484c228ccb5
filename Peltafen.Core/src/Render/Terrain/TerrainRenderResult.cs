/*
 * Result of a terrain render: the rendered pixel rectangle plus counts of rendered chunks, failed
 * chunks, load errors and render errors.
 */
using Peltafen.Geometry;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Core.Render.Terrain;

public class TerrainRenderResult
{
    public IntRect RenderedPixelRect;
    public int RenderedChunks;
    public int FailedChunks;
    public int ChunkLoadErrors;
    public int ChunkRenderErrors;
}
