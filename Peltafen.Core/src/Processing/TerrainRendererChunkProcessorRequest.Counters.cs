/*
 * Process-wide public static int field holding an instance count for terrain renderer chunk
 * processor requests.
 */
using System.Linq.Expressions;
using Serilog;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Render.Terrain;

namespace Peltafen.Core.Processing;

public static class TerrainRendererChunkProcessorRequest
{
    public static int InstanceCount;
}
