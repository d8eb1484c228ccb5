/*
 * Holds the settings and destination buffers for rendering one rectangle of blocks into pixels,
 * and turns each column's slice blocks into a colour. Colours come from one of three modes
 * (heightmap, biome, or block style with tints and lightness adjustments). RenderBlock blends
 * translucent blocks down the column until the colour is opaque, then hands it to SetColor along
 * with a packed height value. ApplyShadowToPixel reads that packed value back as elevation in the
 * upper bits and depth in the low byte. The union of drawn destination rectangles is grown under a
 * lock, so AddRenderedRect can be called from several threads.
 */
using CommunityToolkit.HighPerformance;
using MathNet.Numerics.Random;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Graphics;
using Peltafen.Core.Textures;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Render.Terrain;

public partial class TerrainRendererState<TPixel> where TPixel : unmanaged, IPixel<TPixel>
{
    private readonly IBlockRegistry _blockRegistry;
    /// <summary>
    /// Guards every update of RenderedDestRect in AddRenderedRect.
    /// </summary>
    private readonly object          _renderedDestRectLock = new();
    private readonly WorldMetrics    _worldMetrics;
    public           int             RenderedChunks;

    /// <summary>
    /// Derives the destination rectangle and the 2D views from the zoom level and block rectangle.
    /// Any heightmap buffer must line up pixel-for-pixel with DestPixels.
    /// </summary>
    public TerrainRendererState(BlockRect blockRect, Memory<TPixel> destPixels, int destStride, int destX, int destY, int zoomLevel, ITerrainRendererBlockStyleProvider styleProvider, TerrainRendererOptions options, IBlockImageProvider modelRenderProvider, IBlockRegistry blockRegistry, ITerrainRendererBiomeTintsProvider biomeTintsProvider, ITerrainRendererBiomeColorProvider biomeColorProvider, ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider, WorldMetrics worldMetrics, Memory<int>? destPixelHeightmap)
    {
        _worldMetrics   = worldMetrics;
        _blockRegistry  = blockRegistry;
        BlockRect       = blockRect;
        DestPixels      = destPixels;
        DestPixelHeightmap = destPixelHeightmap;
        DestStride      = destStride;
        DestX           = destX;
        DestY           = destY;
        ZoomLevel       = zoomLevel;
        StyleProvider   = styleProvider;
        Options         = options;
        ModelRenderProvider = modelRenderProvider;
        BiomeTintsProvider = biomeTintsProvider;
        BiomeColorProvider = biomeColorProvider;
        SliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;

        // Each zoom level doubles the pixels per block: zoomLevel 2 gives a factor of 4, so a
        // 16x16 block rect becomes a 64x64 DestRect at (destX, destY).
        ZoomFactor = 1 << zoomLevel;
        DestRect   = new IntRect(destX, destY, ZoomFactor * blockRect.Width, ZoomFactor * blockRect.Height);

        // Starts empty and is only widened by AddRenderedRect.
        RenderedDestRect = IntRect.Empty;

        // Both 2D views use rows exactly DestRect.Width long rather than DestStride, so indexing
        // them with [y, x] uses coordinates relative to DestRect.
        DestPixels2D = DestPixels.AsMemory2D<TPixel>(DestRect.Height, DestRect.Width);
        DestPixelHeightmap2D = DestPixelHeightmap?.AsMemory2D<int>(DestRect.Height, DestRect.Width);
    }

    public ITerrainRendererBiomeColorProvider BiomeColorProvider { get; }
    public ISliceGeneratorBlockStateSettingsProvider SliceGeneratorBlockStateSettingsProvider { get; }
    public ITerrainRendererBlockStyleProvider StyleProvider { get; }
    public IntRect                       RenderedDestRect { get; private set; }
    public int                           ZoomFactor       { get; }
    public BlockRect                     BlockRect        { get; }
    public Memory<TPixel>                DestPixels       { get; }
    public Memory2D<TPixel>              DestPixels2D     { get; }
    public Memory<int>?                  DestPixelHeightmap { get; }
    public Memory2D<int>?                DestPixelHeightmap2D { get; }
    public int                           DestStride       { get; }
    public IntRect                       DestRect         { get; }
    public int                           DestX            { get; }
    public int                           DestY            { get; }
    public int                           ZoomLevel        { get; }
    public TerrainRendererOptions        Options          { get; }
    public IBlockImageProvider           ModelRenderProvider { get; }
    public ITerrainRendererBiomeTintsProvider  BiomeTintsProvider { get; }

    /// <summary>
    /// Integer blend where early returns cover a transparent foreground, a transparent background
    /// or an opaque foreground. Otherwise each channel is weighted by its alpha, with truncating
    /// division.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Rgba32 AlphaBlend(Rgba32 foreground, Rgba32 background)
    {
        if(foreground.A == 0) return background;
        if(background.A == 0) return foreground;
        if(foreground.A == 255) return foreground;
        var c1 = foreground;
        var c2 = background;

        // Example: foreground A=128 over background A=255 gives 128 + 255 - 128 = 255. With R 255
        // over R 0, red becomes 255*128/255 + 0 = 128.
        byte outA = (byte) (c1.A + c2.A - (c1.A * c2.A / 255));
        byte outR = (byte) (((c1.R * c1.A / 255)) + (c2.R * c2.A * (255 - c1.A) / 255 / 255));
        byte outG = (byte) (((c1.G * c1.A / 255)) + (c2.G * c2.A * (255 - c1.A) / 255 / 255));
        byte outB = (byte) (((c1.B * c1.A / 255)) + (c2.B * c2.A * (255 - c1.A) / 255 / 255));

        return new Rgba32(outR, outG, outB, outA);
    }

    /// <summary>
    /// Standard "over" operator: the background contributes only the share the foreground leaves
    /// uncovered (1 - foreground alpha).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector4 AlphaBlendPremultiplied(Vector4 foreground, Vector4 background)
    {
        // assumes that both vectors contain premultiplied alpha values
        float c = 1 - foreground.W;

        float r = foreground.X + (background.X * c);
        float g = foreground.Y + (background.Y * c);
        float b = foreground.Z + (background.Z * c);
        float a = foreground.W + (background.W * c);

        return new Vector4(r, g, b, a);
    }

    /// <summary>
    /// Blends straight-alpha colours by weighting each channel by its alpha and dividing by the
    /// combined alpha. Example: (1,0,0,0.5) over (0,0,1,1) gives alpha 1 and colour (0.5,0,0.5).
    /// </summary>
    public static Vector4 AlphaBlendStraight(Vector4 foreground, Vector4 background)
    {
        // assumes both vectors contain straight alpha values

        float foregroundAlpha = foreground.W;
        float backgroundAlpha = background.W;
        float inverseForegroundAlpha = 1 - foregroundAlpha;

        float resultAlpha = foregroundAlpha + (backgroundAlpha * inverseForegroundAlpha);

        // Both inputs fully transparent; returning zero avoids dividing by zero below.
        if(resultAlpha == 0)
        {
            return Vector4.Zero;
        }

        float r = (foreground.X * foregroundAlpha + (background.X * backgroundAlpha * inverseForegroundAlpha)) / resultAlpha;
        float g = (foreground.Y * foregroundAlpha + (background.Y * backgroundAlpha * inverseForegroundAlpha)) / resultAlpha;
        float b = (foreground.Z * foregroundAlpha + (background.Z * backgroundAlpha * inverseForegroundAlpha)) / resultAlpha;

        return new Vector4(r, g, b, resultAlpha);
    }

    /// <summary>
    /// Builds a block colour in a fixed order: base style colour, then grass tint parameter, then
    /// biome tint, then elevation colour, then lightness adjustments for elevation, depth or night,
    /// then saturation and lightness factors. Each later step works on the result of the earlier
    /// ones.
    /// </summary>
    public static Rgba32 GetBlockColor(ITerrainRendererBiomeTintsProvider? terrainRendererBiomeTintsProvider, ITerrainRendererBlockStyleProvider terrainRendererBlockStyleProvider, TerrainRendererOptions terrainRendererOptions, int? blockState, short depth, byte blockLight, short blockY, bool isUnderground, int? biome, uint tint)
    {
        if(blockState == null)
        {
            // A missing block is drawn as black underground unless TransparentUnderground is set;
            // every other case is transparent.
            Color color = (isUnderground && !terrainRendererOptions.TransparentUnderground) ? Color.Black : Color.Transparent;
            return color.ToPixel<Rgba32>();
        }

        // Underground and overground styles are looked up separately, and both fall back to
        // UnknownBlockStyle when the provider returns null.
        var style = isUnderground ? terrainRendererBlockStyleProvider.GetUndergroundStyle(blockState.Value, biome) ?? terrainRendererOptions.UnknownBlockStyle : terrainRendererBlockStyleProvider.GetOvergroundStyle(blockState.Value, biome) ?? terrainRendererOptions.UnknownBlockStyle;
        var blockStateColor = style?.BaseColor;

        // A non-zero tint replaces the base colour for grass-tinted styles. The biome grass tint
        // below can still override it.
        if(tint != 0 && style?.UseBiomeGrassTint == true)
        {
            blockStateColor = new Rgba32(tint);
        }

        if(biome != null && terrainRendererBiomeTintsProvider != null)
        {
            if(style?.UseBiomeFoliageTint == true)
            {
                var foliageColor = terrainRendererBiomeTintsProvider.GetBiomeTints(biome.Value).Foliage;
                // The foliage colour is multiplied into a fixed grey (144), and grass below into a
                // lighter grey (224). Water takes the biome colour unchanged.
                if(foliageColor != null) blockStateColor = Tint(new Rgba32(144, 144, 144), foliageColor.Value);
            }
            else if(style?.UseBiomeGrassTint == true)
            {
                var grassColor = terrainRendererBiomeTintsProvider.GetBiomeTints(biome.Value).Grass;
                if(grassColor != null) blockStateColor = Tint(new Rgba32(224, 224, 224), grassColor.Value);
            }
            else if(style?.UseBiomeWaterTint == true)
            {
                var waterColor = terrainRendererBiomeTintsProvider.GetBiomeTints(biome.Value).Water;
                if(waterColor != null) blockStateColor = waterColor;
            }
        }

        if(style?.ElevationColors != null)
        {
            var elevationColor = style.ElevationColors.GetValueFor(blockY);
            // Opaque elevation colours replace the block colour. Translucent ones are blended over
            // it, or over transparent when there is no colour yet.
            blockStateColor = elevationColor.A != 255 ? AlphaBlend(elevationColor, blockStateColor ?? Color.Transparent.ToPixel<Rgba32>()) : elevationColor;
        }

        // Fuchsia marks a block that ended up with no colour at all.
        var pc = blockStateColor ?? Color.Fuchsia.ToPixel<Rgba32>();

        if(style?.ElevationLightnessAdjustments != null)
            pc.AdjustLightness(style.ElevationLightnessAdjustments.GetValueFor(blockY));

        // Night mode only applies when the style has no depth adjustments.
        if(style?.DepthLightnessAdjustments != null)
            pc.AdjustLightness(style.DepthLightnessAdjustments.GetValueFor(depth));
        else if(terrainRendererOptions.NightMode)
        {
            // blockLight runs 0..15. At light 0, lightness is scaled by 0.2 and saturation drops
            // to 0; at 15 both stay unchanged. Lightness is floored at 0.1, so nothing goes fully
            // black.
            var hsl = HslColorConverter.ToHsl(pc);
            var b = blockLight / 15d;
            hsl.Lightness = hsl.Lightness * (b * 0.8 + 0.2);
            hsl.Saturation = hsl.Saturation * Math.Sqrt(b);
            if(hsl.Lightness < 0.1) hsl.Lightness = 0.1;
            pc = HslColorConverter.ToRgba32(hsl, pc.A);
        }

        // Saturation scaling goes through HSL and keeps the alpha from before the conversion.
        if(style != null)
            if(style.AdjustSaturationFactor.HasValue)
            {
                var hsl = HslColorConverter.ToHsl(pc);
                hsl.Saturation = hsl.Saturation * style.AdjustSaturationFactor.Value;
                pc = HslColorConverter.ToRgba32(hsl, pc.A);
            }

        if(style != null)
            if(style.AdjustLightnessFactor.HasValue)
                pc.AdjustLightness(style.AdjustLightnessFactor.Value);

        return pc;
    }

    /// <summary>
    /// Maps a destination pixel to a texture pixel by rotating, then flipping. It then tints
    /// near-grey pixels with the biome colour for the requested tint kind, falling back to the
    /// default biome tints.
    /// </summary>
    private static Rgba32 GetBlockImagePixel(IBlockImage blockImage, int x, int y, int? rotation, bool xFlip, bool yFlip, TextureTint? tint, int? biome, ITerrainRendererBiomeTintsProvider? biomeColorsProvider)
    {
        var lastPixel = blockImage.Size - 1;

        // Rotation values other than 90, 180 and 270 leave the coordinates unchanged. For 90 on a
        // 16-pixel image, (x=0, y=3) reads from (x=3, y=15).
        if(rotation.HasValue)
        {
            switch(rotation)
            {
                case 90:
                {
                    var t = y;
                    y = lastPixel - x;
                    x = t;
                    break;
                }
                case 180:
                {
                    var t = lastPixel - x;
                    y = lastPixel - y;
                    x = t;
                    break;
                }
                case 270:
                {
                    var t = lastPixel - y;
                    y = x;
                    x = t;
                    break;
                }
            }
        }

        // xFlip mirrors the y coordinate and yFlip mirrors the x coordinate.
        if(xFlip) y = lastPixel - y;
        if(yFlip) x = lastPixel - x;

        var pixel = blockImage.GetPixel(x, y);

        // An unrecognised tint kind throws ArgumentOutOfRangeException from the switch.
        if(tint != null && tint != TextureTint.None && biome != null && biomeColorsProvider != null)
        {
            var biomeTints = biomeColorsProvider.GetBiomeTints(biome.Value);
            var defaultBiomeTints = biomeColorsProvider.DefaultBiomeTints;
            var biomeTint = tint switch
            {
                TextureTint.Grass   => biomeTints.Grass ?? defaultBiomeTints.Grass,
                TextureTint.Foliage => biomeTints.Foliage ?? defaultBiomeTints.Foliage,
                TextureTint.Water   => biomeTints.Water ?? defaultBiomeTints.Water,
                _                   => throw new ArgumentOutOfRangeException()
            };

            if(biomeTint != null)
            {
                // don't tint if pixel is colored
                var dR = Math.Abs(pixel.R - pixel.G);
                var dG = Math.Abs(pixel.R - pixel.B);
                var dB = Math.Abs(pixel.B - pixel.G);

                // Channels within 4 of each other count as grey and get tinted: (120,122,119) is
                // tinted, (200,100,100) is left alone.
                if(dR <= 4 && dG <= 4 && dB <= 4)
                {
                    pixel = Tint(pixel, biomeTint.Value);

                    if(tint == TextureTint.Grass)
                    {
                        // Grass pixels are brightened by 1.5 after tinting.
                        pixel.AdjustLightness(1.5);
                    }
                }
            }
        }

        return pixel;
    }

    /// <summary>
    /// Multiplies each channel by the tint channel as a 0..1 fraction and keeps the texture's
    /// alpha. Example: 144 with tint 100 becomes 56.
    /// </summary>
    private static Rgba32 Tint(Rgba32 texture, Rgba32 tint)
    {
        return new Rgba32((byte) (texture.R * tint.R / 255d), (byte) (texture.G * tint.G / 255d), (byte) (texture.B * tint.B / 255d), texture.A);
    }

    public void AddRenderedRect(IntRect rect)
    {
        lock(_renderedDestRectLock)
        {
            // Grows the shared bounds to include the new rectangle.
            RenderedDestRect = IntRect.BoundsRectOf(RenderedDestRect, rect);
        }
    }

    /// <summary>
    /// Returns false without touching renderedDestRect when the current block is empty. Otherwise
    /// it accumulates the block's pixel rectangle into renderedDestRect and writes one opaque
    /// colour.
    /// </summary>
    public bool RenderBlock(BlockPoint blockPoint, IEnumerator<SliceBlock> sliceBlocks, uint tint, ref IntRect renderedDestRect)
    {
        if(sliceBlocks.Current.BlockState == null) return false;

        var color = GetBlockColor(sliceBlocks.Current, tint);
        var topY = sliceBlocks.Current.TopY;

        // For a translucent top block, the enumerator advances and lower blocks are blended
        // beneath until the colour becomes opaque or the column ends. The alpha is then forced to
        // 255 either way.
        if(color.A < 255)
        {
            var water = SliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(sliceBlocks.Current.BlockState.Value).IsWater;

            while(color.A < 255 && sliceBlocks.MoveNext())
            {
                // Under a water surface, further water blocks are skipped, so only the surface
                // water colour is blended over what lies below the water.
                if(water && SliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(sliceBlocks.Current.BlockState.Value).IsWater) continue;

                var translucentBlockColor = GetBlockColor(sliceBlocks.Current, tint);
                color = AlphaBlend(color, translucentBlockColor);
            }

            color.A = 255;
        }

        var blockX = blockPoint.X - BlockRect.Left;
        var blockZ = blockPoint.Z - BlockRect.Top;

        // Example: ZoomFactor 4, DestX 0, DestY 0 and block offset (2, 3) cover pixels (8, 12) to
        // (12, 16).
        var rect = IntRect.FromLtrb(DestX + (ZoomFactor * blockX), DestY + (ZoomFactor * blockZ), DestX + (ZoomFactor * (blockX + 1)), DestY + (ZoomFactor * (blockZ + 1)));
        renderedDestRect = IntRect.BoundsRectOf(renderedDestRect, rect);

        // The height value is topY + 1 shifted left by 8 with a zero low byte; ApplyShadowToPixel
        // reads it back as p >> 8 and p & 0xFF. Example: topY 63 becomes 16384. topY comes from
        // the first block even when lower blocks were blended in.
        SetColor(blockPoint, color, (topY + 1) * 256);
        return true;
    }

    private Rgba32 GetBlockColor(int? blockState, short depth, byte blockLight, short blockY, bool isUnderground, int? biome, uint tint)
    {
        return GetBlockColor(BiomeTintsProvider, StyleProvider, Options, blockState, depth, blockLight, blockY, isUnderground, biome, tint);
    }

    /// <summary>
    /// Requires a non-null BlockState. Returns fuchsia when the needed colour map is missing.
    /// </summary>
    private Rgba32 GetHeightmapBlockColor(SliceBlock sliceBlock)
    {
        var blockSettings = SliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(sliceBlock.BlockState.Value);

        if(Options.HeightmapColors is null)
            return Color.Fuchsia.ToPixel<Rgba32>();

        var heightmapColors = Options.HeightmapColors;
        if(blockSettings.IsWater)
        {
            if(Options.WaterHeightmapMode == WaterHeightmapMode.Depthmap)
            {
                if(Options.WaterDepthmapColors is null)
                    return Color.Fuchsia.ToPixel<Rgba32>();

                heightmapColors = Options.WaterDepthmapColors;
                int depth = sliceBlock.Depth;
                // Depth is capped by the visibility range and then clamped into the map's range.
                // Example: MinY 0, range 32, depth 40 gives index 32.
                depth = Math.Min(depth, Options.WaterVisibilityRange);
                depth = Math.Min(heightmapColors.MaxY, Math.Max(heightmapColors.MinY, depth));
                return heightmapColors.ColorMap[depth - heightmapColors.MinY];
            }

            if(Options.WaterHeightmapMode == WaterHeightmapMode.Heightmap)
            {
                if(Options.WaterHeightmapColors is null)
                    return Color.Fuchsia.ToPixel<Rgba32>();

                heightmapColors = Options.WaterHeightmapColors;
            }
        }

        int topY = sliceBlock.TopY;
        // Example: MinY -64 and topY -100 clamp to -64, which is index 0.
        topY = Math.Min(heightmapColors.MaxY, Math.Max(heightmapColors.MinY, topY));
        return heightmapColors.ColorMap[topY - heightmapColors.MinY];
    }

    private Rgba32 GetBiomeBlockColor(SliceBlock sliceBlock)
    {
        var biomeColor = sliceBlock.Biome != null ? BiomeColorProvider.GetBiomeColor(sliceBlock.Biome.Value) : null;

        // Magenta is used when the block has no biome or the provider has no colour for it.
        return biomeColor ?? new Rgba32(255, 0, 255);
    }

    /// <summary>
    /// Starts from the style colour and then overrides alpha. Glass and barrier opacity are
    /// percentages, with barrier applied last if both flags are set. Water only gets depth
    /// darkening and depth-based alpha when WaterVisibilityRange is positive.
    /// </summary>
    private Rgba32 GetTerrainBlockColor(SliceBlock sliceBlock, uint tint)
    {
        var pc = GetBlockColor(sliceBlock.BlockState, sliceBlock.Depth, sliceBlock.Light, sliceBlock.TopY, sliceBlock.IsUnderground, sliceBlock.Biome, tint);

        var blockSettings = SliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(sliceBlock.BlockState.Value);
        if(blockSettings.IsGlass)
        {
            // Example: GlassOpacity 50 gives alpha 127.
            pc.A = (byte) (Options.GlassOpacity / 100d * 255);
        }

        if(blockSettings.IsBarrier)
        {
            pc.A = (byte) (Options.BarrierOpacity / 100d * 255);
        }
        else if(blockSettings.IsWater)
        {
            if(Options.WaterVisibilityRange > 0)
            {
                pc.A = 255;
                var visibilityRange = Options.WaterVisibilityRange;
                var depth = Math.Min(sliceBlock.Depth, visibilityRange);
                if(depth > Options.WaterDarkeningStart)
                {
                    var darkeningIndex = depth - Options.WaterDarkeningStart - 1;
                    // Example: start 4, range 8, strength 50 and depth 10 give index 5 and factor
                    // 1 - 0.5 * 5/8 = 0.6875.
                    var darkeningFactor = 1 - Options.WaterDarkeningStrength / 100d * Math.Min(darkeningIndex, Options.WaterDarkeningRange) / Options.WaterDarkeningRange;
                    pc.AdjustLightness(darkeningFactor);
                }

                // Blending only applies when the depth was not capped, meaning the column is
                // within the visibility range and the floor beneath can show through.
                if(depth == sliceBlock.Depth)
                {
                    var bAlpha = (byte) (255 * (Options.WaterBlendingStrength / 100d));
                    var baseWaterAlpha = 255 - bAlpha;
                    var alphaFactor = 1.0;

                    var bFade0 = Options.WaterBlendingFadeStart;
                    var bFadeRange = Options.WaterBlendingFadeRange;
                    // The fade window is fitted inside the visibility range and kept at least 12
                    // deep. Example: range 20, start 10, fade range 20 become start 8, range 12.
                    if(bFade0 + bFadeRange > visibilityRange)
                    {
                        bFadeRange = visibilityRange - bFade0;
                        if(bFadeRange < 12)
                        {
                            bFade0 = visibilityRange - 12;
                            if(bFade0 < 0) bFade0 = 0;
                            bFadeRange = visibilityRange - bFade0;
                        }
                    }

                    // ReSharper disable once InvertIf
                    if(depth > bFade0)
                    {
                        var blendFadeIndex = depth - bFade0 - 1;
                        // The factor falls linearly from 1 at the window start to 0 at its end.
                        alphaFactor *= 1 - Math.Min(blendFadeIndex, bFadeRange) / (double) bFadeRange;
                    }

                    // Shallow water keeps the base alpha, and deeper water approaches opaque.
                    // Example: strength 60 gives bAlpha 153 and base 102. Depth 14 with start 8
                    // and range 12 gives factor 0.583 and alpha 165.
                    pc.A = (byte) (baseWaterAlpha + ((1 - alphaFactor) * bAlpha));
                }
            }
        }

        return pc;
    }

    /// <summary>
    /// Dispatches on ColoringMode. Any other mode throws NotSupportedException.
    /// </summary>
    private Rgba32 GetBlockColor(SliceBlock sliceBlock, uint tint)
    {
        var pc = (Options.ColoringMode) switch
        {
            ColoringMode.Heightmap => GetHeightmapBlockColor(sliceBlock),
            ColoringMode.Biome     => GetBiomeBlockColor(sliceBlock),
            ColoringMode.Block     => GetTerrainBlockColor(sliceBlock, tint),
            _                      => throw new NotSupportedException($"Coloring mode {Options.ColoringMode} is not supported.")
        };

        return pc;
    }

    private IBlockImage GetBlockTexture(SliceBlock sliceBlock, IBlockImageProvider blockImageProvider)
    {
        if(blockImageProvider == null) return null;
        IMultiBlockImage multiBlockImage = sliceBlock.BlockState != null ? blockImageProvider.GetBlockImage(sliceBlock.BlockState.Value, sliceBlock.Biome) : null;
        if(multiBlockImage == null) return null;
        // Texture resolution follows the zoom factor, clamped to 2..16. Zoom 0 uses 2 and zoom 5
        // uses 16.
        return multiBlockImage.GetImage(Math.Clamp(ZoomFactor, 2, 16));
    }

    private static readonly int[] _randomR = RandomExtensions.NextInt32Sequence(new System.Random(), int.MinValue, int.MaxValue).Take(4 * 255 + 1).ToArray();

    private static readonly int[] _randomH = RandomExtensions.NextInt32Sequence(new System.Random(), int.MinValue, int.MaxValue).Take(4 * 255 + 1).ToArray();

    private static readonly int[] _randomV = RandomExtensions.NextInt32Sequence(new System.Random(), int.MinValue, int.MaxValue).Take(4 * 255 + 1).ToArray();

    /// <summary>
    /// Darkens one pixel if the shadow caster reports a shadow there, and returns false without
    /// writing otherwise. Heightmap lookups use DestRect-relative coordinates, while the write uses
    /// imageX/imageY in the strided buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool ApplyShadowToPixel(int xx, int zz, ref ShadowContext a, ref BlockContext b)
    {
        var destX = ZoomFactor * b.x + xx;
        var destY = ZoomFactor * b.z + zz;

        short elevation;
        if(DestPixelHeightmap2D is not null)
        {
            var destPixelHeightmap2d = DestPixelHeightmap2D.Value;
            var s = destPixelHeightmap2d.Span;
            var p = s[destY, destX];
            // Upper bits of the packed heightmap value hold the elevation. Without a heightmap,
            // the block's own elevation is used.
            elevation = (short) (p >> 8);
        }
        else
        {
            elevation = b.elevation;
        }

        // The low byte holds depth, and 255 is used when there is no heightmap.
        var depth = (byte) (DestPixelHeightmap2D is null ? 255 : DestPixelHeightmap2D.Value.Span[destY, destX] & 0xFF);

        // A shadow map is preferred when present; otherwise the elevation map is used.
        double f = a.shadowMap != null ? a.shadowCaster.GetLightLevel(b.blockPoint, elevation, a.shadowMap, xx, zz, depth, out var hasShadow) : a.shadowCaster.GetLightLevel(b.blockPoint, elevation, a.elevationMap, xx, zz, depth, out hasShadow);
        if(!hasShadow) return false;

        // Shadow strength mixes the light level with full brightness. Example: strength 0.6 and
        // light 0.5 give a factor of 0.7.
        AdjustLightness(DestPixels, DestStride, b.imageX + xx, b.imageY + zz, 1, 1, (f * a.shadowStrength) + (1 - a.shadowStrength));
        return hasShadow;
    }

    /// <summary>
    /// Shadow inputs shared by every pixel of a block, passed by ref to avoid copying.
    /// </summary>
    private struct ShadowContext
    {
        public TerrainRendererState<TPixel> state;
        public IShadowMap shadowMap;
        public ShadowCaster shadowCaster;
        public ElevationMap elevationMap;
        public double shadowStrength;
    }

    /// <summary>
    /// Per-block position data. x and z are block offsets within BlockRect, and imageX and imageY
    /// are the block's pixel origin in DestPixels.
    /// </summary>
    private struct BlockContext
    {
        public int x;
        public int z;
        public short elevation;
        public BlockPoint blockPoint;
        public int imageX;
        public int imageY;
    }
}
