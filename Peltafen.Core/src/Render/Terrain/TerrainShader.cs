/*
 * Adds relief shading and cave outlines to an already drawn terrain image, where each map cell
 * covers a zoomFactor by zoomFactor pixel block. Elevation, depth and cave grids are read through
 * Span2D as [z, x], with short.MinValue marking a cell without data; such a cell anywhere in the 3
 * by 3 neighbourhood cancels shading for the centre. CalcShading returns a small signed shade
 * value, while ApplyShadingOnPixel and ApplyCaveEnhancements write straight into pixel memory
 * addressed as x + y * destStride. The static constructor builds DiffMap and loads the shadow
 * tiles once, before first use.
 */
using System.Reflection;
using CommunityToolkit.HighPerformance;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Render.Terrain;

public partial class TerrainShader
{
    protected static double[] DiffMap;
    protected static Dictionary<int, Rgba32[,][]> ShadowPixels;

    /// <summary>
    /// Weights for neighbours lower than the centre in CalcShading; only the first row and column
    /// are nonzero, so after the flips only neighbours on one side of the cell contribute.
    /// </summary>
    private static readonly double[,] HighlightMatrix = new double[,]
    {
        {8, 12, 00},
        {6, 00, 00},
        {0, 00, 00}
    };

    /// <summary>
    /// Weights for neighbours higher than the centre; its total, 26, is the divisor CalcShading
    /// uses for both matrices.
    /// </summary>
    private static readonly double[,] ShadingMatrix = new double[,]
    {
        {8, 12, 01},
        {4, 00, 00},
        {1, 00, 00}
    };

    static TerrainShader()
    {
        // DiffMap[k] is (k - 128) / 128 * 1.5, running from about -1.49 through 0 at 128 to about
        // 1.49 at 255; the loop never reaches index 0, which is copied from index 1.
        DiffMap = new double[256];

        for(var i = 0; i < 128; i++)
        {
            DiffMap[128 + i] = (i / 128.0) * 1.5;
            DiffMap[128 - i] = -(i / 128.0) * 1.5;
        }

        DiffMap[0] = DiffMap[1];

        InitShadowPixels();
    }

    private static void DrawCaveEdge<TPixel>(Span2D<short> elevations, Span2D<short> caveheights, short e, short c, int x, int z, Memory<TPixel> destPixels, 
        int destStride, int imageX, int imageY, int zoomFactor, TPixel color, int dx, int dy, int dtx, int dty, int sx, int sz) where TPixel : IPixel, new()    {
        var ne = elevations[z, x];
        // Above zoom 8 a second line at (dtx, dty) doubles the outline width.
        var big = zoomFactor > 8;
        if(ne != short.MinValue)
        {
            var nc = caveheights[z, x];
            // An edge is drawn where exactly one of the two cells has a cave height of zero.
            if((c == 0) != (nc == 0))
            {
                DrawLine(destPixels, destStride, imageX + dx, imageY + dy, zoomFactor, sx, sz, color);
                if(big)
                    DrawLine(destPixels, destStride, imageX + dtx, imageY + dty, zoomFactor, sx, sz, color);
            }
            else
            {
                // Here both heights are zero or both nonzero; for two nonzero cells the edge is
                // drawn when the ranges e to e + c and ne to ne + nc do not overlap. Example: e
                // 60, c 4 and ne 64 give 64 >= 64, so the line is drawn.
                if((ne >= c + e) || (e >= ne + nc))
                {
                    if((c != 0) || (nc != 0))
                    {
                        DrawLine(destPixels, destStride, imageX + dx, imageY + dy, zoomFactor, sx, sz, color);
                        if(big)
                            DrawLine(destPixels, destStride, imageX + dtx, imageY + dty, zoomFactor, sx, sz, color);
                    }
                }
            }
        }
    }

    public static void ApplyCaveEnhancements<T>(Span2D<short> elevations, Span2D<short> caveheights, int bx, int bz, int w, int zoomFactor, Memory<T> destPixels, int destStride, int imageX, int imageY)
        where T : unmanaged, IPixel<T>
    {
        var e = elevations[bz, bx];
        if(e == short.MinValue)
            return;

        var c = caveheights[bz, bx];
        var color = Color.Black.ToPixel<T>();
        
        // Left and upper edges start at offset 0; at zoom 4 and above the right and lower edges
        // are drawn too, at zoomFactor - 1 with the second line at zoomFactor - 2. Example at zoom
        // 16: the right edge covers columns 15 and 14, each 16 pixels tall.
        DrawCaveEdge(elevations, caveheights, e, c, bx - 1, bz, destPixels, destStride, imageX, imageY, zoomFactor, color, 0, 0, 1, 0, 0, 1);
        DrawCaveEdge(elevations, caveheights, e, c, bx, bz - 1, destPixels, destStride, imageX, imageY, zoomFactor, color, 0, 0, 0, 1, 1, 0);
        if(zoomFactor >= 4)
        {
            DrawCaveEdge(elevations, caveheights, e, c, bx + 1, bz, destPixels, destStride, imageX, imageY, zoomFactor, color, zoomFactor - 1, 0, zoomFactor - 2, 0, 0, 1);
            DrawCaveEdge(elevations, caveheights, e, c, bx, bz + 1, destPixels, destStride, imageX, imageY, zoomFactor, color, 0, zoomFactor - 1, 0, zoomFactor - 2, 1, 0);
        }
    }

    public static void ApplyShadingOnPixel<T>(Span2D<short> elevations, Span2D<short> depths, Span2D<short> caveMap, int elevationMapX, int elevationMapZ,
        int w, int zoomFactor, Memory<T> destPixels, int destStride, int imageX, int imageY, double shadingFactor, int waterVisibilityRange, double sunDirectionAngle) where T : unmanaged, IPixel<T>{
        double shadeMultiply = 28.8;
        double shadeDivide = 28.8;

        for(var e = -1; e <= 1; e++)
        {
            for(var f = -1; f <= 1; f++)
            {
                if(elevations[elevationMapZ + f, elevationMapX + e] == short.MinValue)
                    return;
            }
        }

        // Maps the sun angle to a quadrant 0 to 3; the absolute value puts -100 and 100 both in
        // quadrant 1. Quadrants 1 and 2 flip x, quadrants 0 and 1 flip z. Example: 200 degrees
        // gives quadrant 2, flipping x but not z.
        var angleQuadrant = (int)Math.Abs(Math.Round(sunDirectionAngle)) % 360 /90;
        var doFlipX  = angleQuadrant is >= 1 and < 3;
        var doFlipZ = angleQuadrant is < 2 and >= 0;

        var caveMapValue = caveMap[elevationMapZ, elevationMapX];
        if(caveMapValue == 0)
            return;

        var realHeight = 
            elevations[elevationMapZ, elevationMapX] - 
            depths[elevationMapZ, elevationMapX];
        
        
        var otherNorthHeight = 
            elevations[elevationMapZ -1, elevationMapX] - 
            depths[elevationMapZ - 1, elevationMapX];
        var otherNorthCaveMapValue = caveMap[elevationMapZ - 1, elevationMapX];
        if(((otherNorthCaveMapValue == short.MaxValue) &&
            (caveMapValue == short.MaxValue)) ||
            (((otherNorthCaveMapValue + otherNorthHeight - 1) >= realHeight) &&
             ((caveMapValue == short.MaxValue) ||
              (otherNorthHeight < (realHeight + caveMapValue))))){
            var diff = realHeight - otherNorthHeight;
            if(!doFlipZ)
                diff = -diff;

            // Negative differences index DiffMap directly, positive ones are halved first. Example
            // with shadingFactor 1 on dry ground: diff -2 gives DiffMap[126] ≈ -0.0234, times 28.8
            // ≈ -0.675, clamped to -0.3, then 1 / 1.3 ≈ 0.77 darkens; diff 3 gives index 130, +0.3
            // and a factor of 1.3.
            double tdiff = diff < 0 ?
                DiffMap[Math.Max(0, Math.Min(255, diff + 128))] * 
                shadeMultiply :
                DiffMap[Math.Max(0, Math.Min(255, ((diff + 1) / 2) + 128))] *
                shadeDivide;

            tdiff = Math.Max(Math.Min(tdiff, 0.3), -0.3) * shadingFactor;

            tdiff = ApplyDepthTranslucency(tdiff, depths[elevationMapZ, elevationMapX], waterVisibilityRange);

            // -1 = 1/2, -0.5 = 2/3, 0
            tdiff = tdiff > 0 ?
                1.00 + tdiff :
                1.00 / (1.00 - tdiff);

            tdiff = Math.Clamp(tdiff, 0.0, 2.0);

            // For the north edge only the top row of the cell's pixel block changes, stepping
            // right; the west edge below changes only the left column, stepping down.
            AdjustLightness(destPixels,
                destStride,
                imageX,
                imageY,
                zoomFactor,
                1,
                0,
                tdiff);
        }

        var otherWestHeight = 
            elevations[elevationMapZ, elevationMapX - 1] -
            depths[elevationMapZ, elevationMapX - 1];
        var otherWestCaveMapValue = caveMap[elevationMapZ, elevationMapX - 1];
        if(((otherWestCaveMapValue == short.MaxValue) &&
            (caveMapValue == short.MaxValue)) ||
            (((otherWestCaveMapValue + otherWestHeight - 1)>= realHeight) &&
             ((caveMapValue == short.MaxValue) ||
              (otherWestHeight < (realHeight + caveMapValue))))){
            var diff = realHeight - otherWestHeight;
            if(!doFlipX)
                diff = -diff;

            double tdiff = diff < 0 ?
                DiffMap[Math.Max(0, Math.Min(255, diff + 128))] * 
                shadeMultiply :
                DiffMap[Math.Max(0, Math.Min(255, ((diff + 1) / 2) + 128))] *
                shadeDivide;

            tdiff = Math.Max(Math.Min(tdiff, 0.3), -0.3) * shadingFactor;

            tdiff = ApplyDepthTranslucency(tdiff, depths[elevationMapZ, elevationMapX],
                waterVisibilityRange);

            // -1 = 1/2, -0.5 = 2/3, 0
            tdiff = tdiff > 0 ?
                1.00 + tdiff :
                1.00 / (1.00 - tdiff);

            tdiff = Math.Clamp(tdiff, 0.0, 2.0);

            AdjustLightness(destPixels,
                destStride,
                imageX,
                imageY,
                zoomFactor,
                0,
                1,
                tdiff);
        }
    }

    public static double ApplyDepthTranslucency(double value,
                                                 int depth,
                                                 int translucency) { 
        // Dry cells keep the full value; submerged cells fade linearly to zero at the translucency
        // depth, and with translucency 0 they get none. Example: translucency 16 and depth 4 give
        // (16 - 4) / 16 = 0.75; depth 20 gives 0.
        if(depth == 0)
            return value;

        if(translucency == 0)
            return 0;

        var fTranslucency = (double)translucency;
        var depthAlpha = (fTranslucency - Math.Min(depth, (short)fTranslucency)) / fTranslucency;

        return value * depthAlpha;
    }

    public static double CalcShading(
        Span2D<short> elevations,
        Span2D<short> depths,
        int x,
        int z,
        int w,
        double sunDirectionAngle) {
        for(var lx = -1; lx <= 1; lx++)
        {
            for(var lz = -1; lz <= 1; lz++)
            {
                if(elevations[z + lz, x + lx] == short.MinValue)
                    return 0.0;
            }
        }

        var angleQuadrant = (int)Math.Abs(Math.Round(sunDirectionAngle)) % 360 / 90;
        var doFlipX = angleQuadrant is >=1 and < 3;
        var doFlipZ = angleQuadrant is < 2 and >= 0;
        var diff = 0.0;
        var sumhm = 0.0;
        var he = elevations[z, x] - depths[z, x];
        var hem = HighlightMatrix;
        var sm = ShadingMatrix;
        // Each of the nine cells, the centre included with a difference of zero, adds its height
        // difference times the ShadingMatrix weight when higher than the centre and times the
        // HighlightMatrix weight when lower; the flips mirror which neighbour each weight slot
        // refers to.
        for(var ix = 0; ix < 3; ix++)
        {
            for(var iy = 0; iy < 3; iy++)
            {
                sumhm += sm[ix, iy];
                var xq = doFlipX ? ix : 2 - ix;
                var zq = doFlipZ ? iy : 2 - iy;
                var he2 = elevations[z + zq - 1, x + xq - 1] -
                    depths[z + zq - 1, x + xq - 1];
                var diff2 = he - he2;
                if(diff2 < 0)
                    diff += sm[iy, ix] * diff2;
                else
                    diff += hem[iy, ix] * diff2;
            }
        }
        const double shadeMultiply = 0.09;
        const double shadeDivide = 0.09;
        // The weighted sum is normalised by 26 into a DiffMap index and scaled by 0.09, giving
        // about -0.134 to 0.134. Example: diff -13 gives index 64, DiffMap[64] = -0.75, so the
        // result is -0.0675.
        return (diff < 0 ?
            DiffMap[Math.Max(0, Math.Min(255, (int)((diff / sumhm) * 128 + 128)))] *
            shadeMultiply :
            DiffMap[Math.Max(0, Math.Min(255, (int)((diff / sumhm) * 128 + 128)))] *
            shadeDivide);
    }

    private static void InitShadowPixels()
    {
        ShadowPixels = new Dictionary<int, Rgba32[,][]>();
        // Loads seven embedded images, for zoom 2, 4, 8 up to 128, named from the assembly name
        // plus Resources.shadow{zoom}.png.
        for(var zoomFactor = 2; zoomFactor <= 128; zoomFactor *= 2)
        {
            var assembly = Assembly.GetAssembly(typeof(TerrainShader))!;
            var resourceName = assembly.GetName().Name + string.Format(".Resources.shadow{0}.png", zoomFactor);
            using(var resourceStream = assembly.GetManifestResourceStream(resourceName))
            {
                using(var image = Image.Load<Rgba32>(resourceStream!))
                {
                    // Each image is cut into a 3 by 3 grid of square tiles tw pixels wide;
                    // pixels[i, j] holds the tile in column i and row j, copied row by row into a
                    // flat array of tw * tw pixels.
                    var tw = image.Width / 3;
                    var pixels = new Rgba32[3, 3][];

                    for(var i = 0; i < 3; i++)
                    {
                        for(var j = 0; j < 3; j++)
                        {
                            var pixelArray = new Rgba32[tw * tw];
                            for(var k = 0; k < tw; k++)
                            {
                                var sourceSpan = image.DangerousGetPixelRowMemory(j * tw + k).Span;
                                sourceSpan = sourceSpan.Slice(i * tw, tw);
                                sourceSpan.CopyTo(pixelArray.AsSpan(k * tw, tw));
                            }

                            pixels[i, j] = pixelArray;
                        }
                    }

                    ShadowPixels[zoomFactor] = pixels;
                }
            }
        }
    }

    private static void AdjustLightness<TPixel>(Memory<TPixel> destPixels,
                                  int destStride,
                                  int dx,
                                  int dy,
                                  double zoomFactor,
                                  int stepX,
                                  int stepY,
                                  double factor) where TPixel : unmanaged, IPixel<TPixel> {
        // Walks zoomFactor pixels from (dx, dy), moving stepX across and stepY down each time,
        // converting each pixel through Rgba32 to change its lightness and back; DrawLine follows
        // the same walk but writes one colour.
        var span = destPixels.Span;
        var dp = dx + dy * destStride;
        Rgba32 color = default;
        for(var dz = 0; dz < zoomFactor; dz++)
        {
            span[dp].ToRgba32(ref color);
            Peltafen.Core.Render.Graphics.RgbExtensions.AdjustLightness(ref color, factor);
            span[dp].FromRgba32(color);
            dp += (stepX + stepY * destStride);
        }
    }

    private static void DrawLine<TPixel>(Memory<TPixel> destPixels,
                                  int destStride,
                                  int dx,
                                  int dy,
                                  double zoomFactor,
                                  int stepX,
                                  int stepY,
                                  TPixel color) {
        var span = destPixels.Span;
        var dp = dx + dy * destStride;
        for(var dz = 0; dz < zoomFactor; dz++)
        {
            span[dp] = color;
            dp += (stepX + stepY * destStride);
        }
    }
}
