/*
 * Holds one quad: its vertices, a tint index, and an optional texture reference or flat color.
 */
using Peltafen.Common;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public struct BlockModelQuad
{
    public Vertex[] Verts;
    public int TintIndex;
    public IRef<Image<Rgba32>>? Texture;

    public Rgba32? Color;
}
