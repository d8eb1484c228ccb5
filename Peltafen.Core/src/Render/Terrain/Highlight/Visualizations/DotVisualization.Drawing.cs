/*
 * Draws a boolean block mask as layered discs. For each set block, a disc is painted into up to
 * four layer images: dot, fill, border and outline. Each layer's radius is its own size plus the
 * sizes of all layers inside it. When an inner layer is not fully opaque, its area is cut out of
 * the outer layers so their colours do not show through. The layers are enlarged by the zoom
 * factor using nearest-neighbour sampling and then composited onto the renderer's buffer from the
 * outermost layer inward, each at its own opacity.
 */
using Peltafen.Core.Render.Graphics;
using Peltafen.Geometry;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Peltafen.Core.Render.Terrain.Highlight.Visualizations;

public partial class DotVisualization<TPixel>(BlockRect blockRect, DotVisualizationSettings settings)
    : IHighlightBlockVisualization<TPixel>
    where TPixel : unmanaged, IPixel<TPixel>
{
    /// <summary>
    /// Visits blocks up to DataSourceBorder beyond drawBlockRect, so discs centred just outside the
    /// image still paint the part that reaches inside. This relies on the data source covering that
    /// inflated rect.
    /// </summary>
    private void Draw(
        IHighlightBlockBoolDataSource source,
        Image<TPixel> image,
        BlockRect drawBlockRect,
        Rgba32 color,
        int size)
    {
        // DrawCircle writes into one flat span, so the layer must use a single contiguous buffer;
        // the caller's configuration requests this.
        if (!image.DangerousTryGetSinglePixelMemory(out var pixels))
            throw new NotSupportedException("Image does not have contiguous pixel buffer");

        for (var x = drawBlockRect.Left - DataSourceBorder; x < drawBlockRect.Right +DataSourceBorder; x++)
        for (var z = drawBlockRect.Top - DataSourceBorder; z < drawBlockRect.Bottom + DataSourceBorder; z++)
        {
            var blockPoint = new BlockPoint(x, z);
            var value = source.GetValue(blockPoint);
            if (value)
            {
                // Converts to image pixels relative to drawBlockRect. With a top-left of (100,50),
                // block (98,53) becomes (-2,3), and DrawCircle clips the negative part.
                var destPoint =  blockPoint - (BlockVector)drawBlockRect.TopLeft;
                DrawCircle(pixels, destPoint.X, destPoint.Z, image.Width, image.Height, size, color);
            }
        }
    }
    

    public void Draw(IHighlightBlockDataSource dataSource, TerrainRendererState<TPixel> rendererState)
    {

        // Data sources that do not expose boolean values are ignored.
        if (dataSource is not IHighlightBlockBoolDataSource source)
        {
            return;
        }

        // Every layer image covers only the overlap of the renderer's rect and this
        // visualization's rect, at one pixel per block.
        var drawBlockRect = BlockRect.Intersect(rendererState.BlockRect, BlockRect);
        var configuration = Configuration.Default.Clone();
        configuration.PreferContiguousImageBuffers = true;
        
        // A layer image is created only when both its size and its opacity are positive.
        using var dotImage = Settings.Size > 0 && Settings.Opacity > 0
            ? new Image<TPixel>(configuration, drawBlockRect.Width, drawBlockRect.Height)
            : null;
        using var fillImage = Settings.FillSize > 0 && Settings.FillOpacity > 0
            ? new Image<TPixel>(configuration, drawBlockRect.Width, drawBlockRect.Height)
            : null;
        using var borderImage = Settings.BorderSize > 0 && Settings.BorderOpacity > 0
            ? new Image<TPixel>(configuration, drawBlockRect.Width, drawBlockRect.Height)
            : null;
        using var outlineImage = Settings.OutlineSize > 0 && Settings.OutlineOpacity > 0
            ? new Image<TPixel>(configuration, drawBlockRect.Width, drawBlockRect.Height)
            : null;

        if (dotImage == null && fillImage == null && borderImage == null && outlineImage == null)
            return;
        
        if(dotImage!=null)
            Draw(source, dotImage, drawBlockRect, Settings.Color.ToPixel<Rgba32>(),Settings.Size);
        if(fillImage!=null)
            Draw(source, fillImage, drawBlockRect, Settings.FillColor.ToPixel<Rgba32>(), Settings.Size + Settings.FillSize);
        if(borderImage!=null)
            Draw(source, borderImage, drawBlockRect, Settings.BorderColor.ToPixel<Rgba32>(), Settings.Size + Settings.FillSize +Settings.BorderSize);
        if(outlineImage!=null)
            Draw(source, outlineImage, drawBlockRect, Settings.OutlineColor.ToPixel<Rgba32>(), Settings.Size + Settings.FillSize +Settings.BorderSize+Settings.OutlineSize);

        // Repaints the inner disc as transparent. Because DrawCircle overwrites pixels instead of
        // blending them, this leaves a hole, so the outer colour is not composited beneath a
        // partly transparent inner layer.
        if (Settings.Opacity < 100 && fillImage != null)
            Draw(source, fillImage, drawBlockRect, Color.Transparent.ToPixel<Rgba32>(), Settings.Size);
        if ((Settings.Opacity < 100 || Settings.FillOpacity < 100) && borderImage != null)
            Draw(source, borderImage, drawBlockRect, Color.Transparent.ToPixel<Rgba32>(), Settings.Size + Settings.FillSize);
        if ((Settings.Opacity < 100 || Settings.FillOpacity < 100 || Settings.BorderOpacity < 100) && outlineImage != null)
            Draw(source, outlineImage, drawBlockRect, Color.Transparent.ToPixel<Rgba32>(), Settings.Size + Settings.FillSize +Settings.BorderSize);


        // Each layer is scaled from one pixel per block to ZoomFactor pixels per block.
        if (rendererState.ZoomFactor > 0)
        {
            if(dotImage != null)
                ZoomImage(dotImage, rendererState.ZoomFactor);
            if(fillImage != null)
                ZoomImage(fillImage, rendererState.ZoomFactor);
            if(borderImage != null)
                ZoomImage(borderImage, rendererState.ZoomFactor);
            if(outlineImage != null)
                ZoomImage(outlineImage, rendererState.ZoomFactor);
        }

        // Wraps the renderer's pixel memory, so the compositing below writes straight into the
        // renderer's buffer.
        using var destImage = Image.WrapMemory<TPixel>(rendererState.DestPixels,rendererState.DestPixels2D.Width, rendererState.DestPixels2D.Height);
        destImage.Mutate(ctx =>
        {

            // Percent settings from 0 to 100 become blend opacities from 0 to 1.
            var opacity = Settings.Opacity / 100f;
            var fillOpacity = Settings.FillOpacity / 100f;
            var borderOpacity = Settings.BorderOpacity / 100f;
            var outlineOpacity = Settings.OutlineOpacity / 100f;

            ctx.SetGraphicsOptions(o =>
            {
                o.AlphaCompositionMode = PixelAlphaCompositionMode.SrcOver;
            });
            
            // The block offset is multiplied by the zoom factor to give a pixel position. With
            // drawBlockRect Left 120, renderer Left 100 and zoom 4, the layer is placed at x = 80.
            var offset = drawBlockRect.TopLeft - (BlockVector)rendererState.BlockRect.TopLeft;
            
            // Drawn from the outermost layer to the innermost, so each smaller disc lands on top
            // of the larger one.
            if(outlineImage != null)
                ctx.DrawImage(outlineImage, new Point(offset.X*rendererState.ZoomFactor, offset.Z*rendererState.ZoomFactor), PixelColorBlendingMode.Normal, outlineOpacity);
            if(borderImage != null)
                ctx.DrawImage(borderImage, new Point(offset.X*rendererState.ZoomFactor, offset.Z*rendererState.ZoomFactor), PixelColorBlendingMode.Normal, borderOpacity);
            if(fillImage != null)
                ctx.DrawImage(fillImage, new Point(offset.X*rendererState.ZoomFactor, offset.Z*rendererState.ZoomFactor), PixelColorBlendingMode.Normal, fillOpacity);
            if(dotImage != null)
                ctx.DrawImage(dotImage, new Point(offset.X*rendererState.ZoomFactor, offset.Z*rendererState.ZoomFactor), PixelColorBlendingMode.Normal, opacity);
        });
        
    }

    /// <summary>
    /// Sets every pixel whose squared distance from (cx,cz) is at most radius², clipped to the
    /// image; radius 2 covers 13 pixels. Pixels are assigned directly, so a transparent colour
    /// erases what was there.
    /// </summary>
    private static void DrawCircle(Memory<TPixel> pixels, int cx, int cz, int width, int height, int radius, Rgba32 color)
    {
        TPixel pixel = default;
        pixel.FromRgba32(color);
        var span = pixels.Span;
        for (var z = Math.Max(0, cz - radius); z <= Math.Min(height - 1, cz + radius); z++)
        for (var x = Math.Max(0, cx - radius); x <= Math.Min(width - 1, cx + radius); x++)
        {
            if ((x - cx) * (x - cx) + (z - cz) * (z - cz) <= radius * radius)
                span[z * width + x] = pixel;
        }
    }

    private void ZoomImage(Image<TPixel> image, int factor)
    {
        image.Mutate(ctx =>
        {
            // Nearest-neighbour sampling keeps the disc edges hard and the colours exact after
            // enlargement.
            ctx.Resize(new Size(image.Width *factor, image.Height * factor), KnownResamplers.NearestNeighbor, false);
        });
    }
    public DotVisualizationSettings Settings { get; } = settings;

    /// <summary>
    /// Computed once from the settings given at construction.
    /// </summary>
    public int DataSourceBorder { get; } = DotVisualization.GetDataSourceBorder(settings);
    public BlockRect BlockRect { get; } = blockRect;
    
}
