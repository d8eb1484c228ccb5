/*
 * Draws a block model's textured quads into an image from one axis-aligned viewpoint, using an
 * orthographic projection and a per-pixel depth buffer. RenderTopDown takes the parts from
 * RenderQuadGenerator and records their texture references so they can be disposed at the end. It
 * drops quads whose normal faces away from the viewer and splits each remaining quad into two
 * triangles. RasterizeTriangleTopDown maps each vertex to a pixel position and depth for the
 * chosen view, then fills covered pixels with texels wherever the new depth beats the stored one.
 */
using System.Collections.Concurrent;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Isometric;

public static class TopDownBlockModelRenderer
{
    public static async Task RenderTopDown(
        BlockStateModel blockStateModel, Image<Rgba32> destImage, int destPixelX, int destPixelY,
        int destSize, Rgb24[] tints, float[]? depthBuffer,
        ITextureWithMetadataSource textureSource,
        Viewpoint viewPoint = Viewpoint.Top)
    {
        // Model coordinates span 0..16, so this is pixels per model unit; for example destSize 32
        // gives 2.0.
        double pixelSize = destSize / 16.0;
        // Keys come from the running count, so every texture reference from every part gets its
        // own entry, and all of them are disposed in the finally block.
        var references = new ConcurrentDictionary<string, IRef<ITextureWithMetadata>?>();
        
        try
        {
            // If the image is not backed by one contiguous buffer, nothing is drawn; the finally
            // block still runs with no references collected.
            if (!destImage.DangerousTryGetSinglePixelMemory(out var destPixels))
                return;
            var destSpan = destPixels.Span;

            int imageWidth = destImage.Width;
            int imageHeight = destImage.Height;

            // A caller-supplied buffer is also reset here, so depth never carries over between
            // calls. Filling it with float.MinValue lets the first fragment that covers a pixel
            // pass the strict greater-than test.
            depthBuffer ??= new float[imageWidth * imageHeight];
            Array.Fill(depthBuffer, float.MinValue);

            foreach (var quadsWithTextures in RenderQuadGenerator.GetQuadsWithTextures(blockStateModel, null).Parts)
            {
                if (quadsWithTextures.Textures is { } partTextures)
                    foreach (var partTexture in partTextures)
                        references.TryAdd(references.Count.ToString(), partTexture);
                foreach (var quad in quadsWithTextures.Quads)
                {
                    // The image is found through the quad's TextureIndex in its part's texture
                    // list. A quad with no index, a null reference or a null image gets null and
                    // is skipped.
                    var texImage = quad.TextureIndex is { } textureId
                                   && quadsWithTextures.Textures is { } textures
                                   && textures[textureId] is { } textureRef
                                   && textureRef.Item.TextureImage?.Item is var textureImage
                                   && textureImage is not null
                        ? textureImage
                        : null;

                    if (texImage is not null)
                    {
                        // A tint is used only when TintIndex lies in [0, tints.Length); otherwise
                        // null means the texel colours stay as they are.
                        var tint = quad.TintIndex is > -1 and var tintIndex && tintIndex < tints.Length
                            ? tints[tintIndex]
                            : (Rgb24?)null;

                        var verts = quad.Verts;
                        if (verts.Length < 4) continue;

                        // The cross product of edges AB and BC gives a normal whose sign follows
                        // the vertex winding, and IsVisible reads that sign.
                        Vector3D normal = (verts[1].WorldPos - verts[0].WorldPos).CrossProduct(verts[2].WorldPos - verts[1].WorldPos);

                        if (!IsVisible(normal.X, normal.Y, normal.Z, viewPoint))
                            continue;

                        // Triangle 1: ABC
                        Vertex vert_A = verts[0];
                        Vertex vert_B = verts[1];
                        Vertex vert_C = verts[2];
                        // ABC and ACD share the diagonal AC, so together they cover the whole
                        // quad.
                        RasterizeTriangleTopDown(vert_A, vert_B, vert_C, texImage, tint, destSpan, imageWidth, imageHeight, depthBuffer, destPixelX, destPixelY, pixelSize, viewPoint);

                        // Triangle 2: ACD
                        Vertex vert_D = verts[3];
                        RasterizeTriangleTopDown(vert_A, vert_C, vert_D, texImage, tint, destSpan, imageWidth, imageHeight, depthBuffer, destPixelX, destPixelY, pixelSize, viewPoint);
                    }
                }
            }
        }
        finally
        {
            foreach (var texRef in references.Values)
            {
                texRef?.Dispose();
            }
        }
    }

    private static bool IsVisible(double ax, double ay, double az, Viewpoint viewPoint)
    {
        // Only the sign of the one component along the view axis matters, and the test is strict.
        // A normal of (0,1,0) passes for Top, but fails North and South because its Z is 0.
        return viewPoint switch
        {
            Viewpoint.Top => ay > 0,
            Viewpoint.North => az < 0,
            Viewpoint.South => az > 0,
            Viewpoint.West => ax < 0,
            Viewpoint.East => ax > 0,
            _ => throw new ArgumentOutOfRangeException(nameof(viewPoint), viewPoint, null)
        };
    }
    
    private static void RasterizeTriangleTopDown(
Vertex v0, Vertex v1, Vertex v2, 
        Image<Rgba32> texture, Rgb24? tint,
        Span<Rgba32> destSpan, int destStride, int destHeight,
        float[] depthBuffer, 
        int destX, int destY, double destPixelSize, Viewpoint viewPoint)
    {
        // Transform pixel positions and depths
        double px0, py0, d0;
        double px1, py1, d1;
        double px2, py2, d2;
        
        // Each view turns two world axes into screen x and y and uses the third as depth, with
        // larger depth meaning nearer. For example, in Top view with WorldPos (8,16,4),
        // destPixelSize 2 and dest (10,20), the pixel is (26,28) at depth 16.
        switch (viewPoint)
        {
            case Viewpoint.Top:
                px0 = v0.WorldPos.X * destPixelSize + destX;
                py0 = v0.WorldPos.Z * destPixelSize + destY;
                d0 = v0.WorldPos.Y;
                
                px1 = v1.WorldPos.X * destPixelSize + destX;
                py1 = v1.WorldPos.Z * destPixelSize + destY;
                d1 = v1.WorldPos.Y;
                
                px2 = v2.WorldPos.X * destPixelSize + destX;
                py2 = v2.WorldPos.Z * destPixelSize + destY;
                d2 = v2.WorldPos.Y;
                break;

            // Here X is mirrored and Y is flipped so that up is up on screen, and depth is 16 - Z,
            // so a smaller Z counts as nearer.
            case Viewpoint.North:
                px0 = (16 - v0.WorldPos.X) * destPixelSize + destX;
                py0 = (16 - v0.WorldPos.Y) * destPixelSize + destY;
                d0 = 16 - v0.WorldPos.Z;
                
                px1 = (16 - v1.WorldPos.X) * destPixelSize + destX;
                py1 = (16 - v1.WorldPos.Y) * destPixelSize + destY;
                d1 = 16 - v1.WorldPos.Z;
                
                px2 = (16 - v2.WorldPos.X) * destPixelSize + destX;
                py2 = (16 - v2.WorldPos.Y) * destPixelSize + destY;
                d2 = 16 - v2.WorldPos.Z;
                break;

            case Viewpoint.South:
                px0 = v0.WorldPos.X * destPixelSize + destX;
                py0 = (16 - v0.WorldPos.Y) * destPixelSize + destY;
                d0 = v0.WorldPos.Z;
                
                px1 = v1.WorldPos.X * destPixelSize + destX;
                py1 = (16 - v1.WorldPos.Y) * destPixelSize + destY;
                d1 = v1.WorldPos.Z;
                
                px2 = v2.WorldPos.X * destPixelSize + destX;
                py2 = (16 - v2.WorldPos.Y) * destPixelSize + destY;
                d2 = v2.WorldPos.Z;
                break;

            case Viewpoint.West:
                px0 = v0.WorldPos.Z * destPixelSize + destX;
                py0 = (16 - v0.WorldPos.Y) * destPixelSize + destY;
                d0 = 16 - v0.WorldPos.X;
                
                px1 = v1.WorldPos.Z * destPixelSize + destX;
                py1 = (16 - v1.WorldPos.Y) * destPixelSize + destY;
                d1 = 16 - v1.WorldPos.X;
                
                px2 = v2.WorldPos.Z * destPixelSize + destX;
                py2 = (16 - v2.WorldPos.Y) * destPixelSize + destY;
                d2 = 16 - v2.WorldPos.X;
                break;

            case Viewpoint.East:
                px0 = (16 - v0.WorldPos.Z) * destPixelSize + destX;
                py0 = (16 - v0.WorldPos.Y) * destPixelSize + destY;
                d0 = v0.WorldPos.X;
                
                px1 = (16 - v1.WorldPos.Z) * destPixelSize + destX;
                py1 = (16 - v1.WorldPos.Y) * destPixelSize + destY;
                d1 = v1.WorldPos.X;
                
                px2 = (16 - v2.WorldPos.Z) * destPixelSize + destX;
                py2 = (16 - v2.WorldPos.Y) * destPixelSize + destY;
                d2 = v2.WorldPos.X;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(viewPoint), viewPoint, null);
        }

        // Calculate AABB
        int minX = (int)Math.Floor(Math.Min(px0, Math.Min(px1, px2)));
        int maxX = (int)Math.Ceiling(Math.Max(px0, Math.Max(px1, px2)));
        int minY = (int)Math.Floor(Math.Min(py0, Math.Min(py1, py2)));
        int maxY = (int)Math.Ceiling(Math.Max(py0, Math.Max(py1, py2)));

        // Clip with destination buffer
        minX = Math.Max(minX, 0);
        maxX = Math.Min(maxX, destStride - 1);
        minY = Math.Max(minY, 0);
        maxY = Math.Min(maxY, destHeight - 1);

        // This is twice the signed screen-space area. Dividing the weights by it makes them
        // positive inside the triangle for either winding, and near-zero values are returned early
        // so that nothing is divided by zero.
        double area = (py1 - py2) * (px0 - px2) + (px2 - px1) * (py0 - py2);
        if (Math.Abs(area) < 1e-9) return;

        if (!texture.DangerousTryGetSinglePixelMemory(out var texturePixels))
            throw new InvalidOperationException("texture.SinglePixelMemory failed");

        var textureSpan = texturePixels.Span;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                // Coverage is tested at pixel centres.
                double pX = x + 0.5;
                double pY = y + 0.5;
                
                double w0 = ((py1 - py2) * (pX - px2) + (px2 - px1) * (pY - py2)) / area;
                double w1 = ((py2 - py0) * (pX - px2) + (px0 - px2) * (pY - py2)) / area;
                double w2 = 1.0 - w0 - w1;
                
                // Edges count as inside, so pixels on the shared AC diagonal can be reached by
                // both triangles.
                if (w0 >= 0 && w1 >= 0 && w2 >= 0)
                {
                    double pixelDepth = w0 * d0 + w1 * d1 + w2 * d2;

                    int index = y * destStride + x;
                    // Because the test is strict, a fragment at exactly the stored depth is
                    // dropped and the first one written stays, including on the shared diagonal.
                    if (pixelDepth <= depthBuffer[index]) continue;
                    
                    double texU = w0 * v0.UV.X + w1 * v1.UV.X + w2 * v2.UV.X;
                    double texV = w0 * v0.UV.Y + w1 * v1.UV.Y + w2 * v2.UV.Y;
                    
                    // UVs run 0..16 and are scaled to texel units. On a 16x16 texture, U 7.5 gives
                    // 7, and U 16 gives 16, which the clamp below pulls back to 15.
                    int tx = (int)Math.Floor(texU * texture.Width / 16.0);
                    int ty = (int)Math.Floor(texV * texture.Height / 16.0);

                    tx = Math.Clamp(tx, 0, texture.Width - 1);
                    ty = Math.Clamp(ty, 0, texture.Height - 1);

                    int texIndex = ty * texture.Width + tx;
                    var color = textureSpan[texIndex];
                    
                    // Fully transparent texels leave both colour and depth untouched, so faces
                    // behind a cut-out still show. Other alpha values are copied without blending.
                    if (color.A > 0)
                    {
                        if (tint != null)
                        {
                            // Each channel is multiplied by the tint in int arithmetic; for
                            // example 200 * 128 / 255 = 100.
                            color.R = (byte)(color.R * tint.Value.R / 255);
                            color.G = (byte)(color.G * tint.Value.G / 255);
                            color.B = (byte)(color.B * tint.Value.B / 255);
                        }
                        
                        // The index uses destStride, which is the image width, so destSpan and
                        // depthBuffer stay in step pixel for pixel.
                        destSpan[index] = color;
                        depthBuffer[index] = (float)pixelDepth;
                    }
                }
            }
        }
    }
}
