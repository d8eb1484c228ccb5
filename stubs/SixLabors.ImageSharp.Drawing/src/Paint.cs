// Stand-in for SixLabors.ImageSharp.Drawing (not to be used here): Paint with a canvas that fills rectangles with solid brushes.
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;

namespace SixLabors.ImageSharp.Drawing.Processing;

public class SolidBrush(Color color)
{
    public Color Color { get; } = color;
}

public static class Brushes
{
    public static SolidBrush Solid(Color color) => new(color);
}

/// <summary>Collects the fills of one Paint call; they are drawn in order.</summary>
public class PaintCanvas
{
    internal List<(SolidBrush Brush, Rectangle Rect)> Fills { get; } = [];

    public void Fill(SolidBrush brush, Rectangle rect) => Fills.Add((brush, rect));
}

public static class PaintExtensions
{
    public static IImageProcessingContext Paint(this IImageProcessingContext context, Action<PaintCanvas> paint)
    {
        var canvas = new PaintCanvas();
        paint(canvas);
        return context.ApplyProcessor(new FillProcessor(canvas, context.GetGraphicsOptions()));
    }

    private sealed class FillProcessor(PaintCanvas canvas, GraphicsOptions options) : IImageProcessor
    {
        public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
            where TPixel : unmanaged, IPixel<TPixel>
            => new Processor<TPixel>(canvas, options, source, sourceRectangle);
    }

    private sealed class Processor<TPixel>(PaintCanvas canvas, GraphicsOptions options, Image<TPixel> image, Rectangle bounds)
        : IImageProcessor<TPixel> where TPixel : unmanaged, IPixel<TPixel>
    {
        public void Execute()
        {
            var blender = PixelOperations<TPixel>.Instance.GetPixelBlender(options);
            foreach (var (brush, rect) in canvas.Fills)
            {
                var area = Rectangle.Intersect(rect, bounds);
                if (area.Width <= 0 || area.Height <= 0)
                    continue;
                var color = brush.Color.ToPixel<TPixel>();
                image.ProcessPixelRows(accessor =>
                {
                    for (var y = area.Top; y < area.Bottom; y++)
                    {
                        var row = accessor.GetRowSpan(y).Slice(area.Left, area.Width);
                        for (var x = 0; x < row.Length; x++)
                            row[x] = blender.Blend(row[x], color, options.BlendPercentage);
                    }
                });
            }
        }

        public void Dispose()
        {
        }
    }
}
