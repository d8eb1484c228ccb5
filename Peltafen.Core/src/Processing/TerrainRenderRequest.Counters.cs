/*
 * Process-wide public static int fields holding an instance count and a maximum instance count for
 * terrain render requests.
 */
using System.Collections.Concurrent;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Terrain;
using Peltafen.Geometry;

namespace Peltafen.Core.Processing;

public static class TerrainRenderRequest
{
    public static int InstanceCount;
    public static int MaxInstanceCount;
}
