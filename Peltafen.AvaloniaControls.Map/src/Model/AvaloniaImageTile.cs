using System.Buffers;
using Avalonia;
using IImage = Avalonia.Media.IImage;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ReactiveUI.SourceGenerators;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using AvaloniaPixelFormat = Avalonia.Platform.PixelFormat;

namespace Peltafen.AvaloniaControls.Map.Model;

public interface IAvaloniaImageTile : ITile
{
    void LoadImage<TPixel>(Memory<TPixel> pixels, int width, int height, bool isTemporary = false, bool resize = false)
        where TPixel : unmanaged, IPixel<TPixel>;

    void LoadImage<TPixel>(Image<TPixel> image, bool isTemporary = false)
        where TPixel : unmanaged, IPixel<TPixel>;
}

/// <summary>A tile showing a bitmap; renderers load Bgra32 or Rgba32 pixels into it on the UI thread.</summary>
public partial class AvaloniaImageTile(TileKey tileKey, int tileSize) : Tile(tileKey, tileSize), IAvaloniaImageTile
{
    [Reactive] public partial IImage? Image { get; private set; }

    [Reactive] public partial bool IsFinished { get; private set; }

    public unsafe void LoadImage<TPixel>(Memory<TPixel> pixels, int width, int height, bool isTemporary = false, bool resize = false)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        var format = typeof(TPixel) == typeof(Bgra32) ? AvaloniaPixelFormat.Bgra8888
            : typeof(TPixel) == typeof(Rgba32) ? AvaloniaPixelFormat.Rgba8888
            : throw new NotSupportedException(typeof(TPixel).Name);
        Bitmap bitmap;
        using (var pin = pixels.Pin())
            bitmap = new Bitmap(format, AlphaFormat.Unpremul, (nint)pin.Pointer, new PixelSize(width, height),
                new Vector(96, 96), width * sizeof(TPixel));
        if (resize && (width != TileSize || height != TileSize))
        {
            using var original = bitmap;
            bitmap = original.CreateScaledBitmap(new PixelSize(TileSize, TileSize));
        }

        SetImage(bitmap);
        IsFinished = !isTemporary;
    }

    public void LoadImage<TPixel>(Image<TPixel> image, bool isTemporary = false)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        if (!image.DangerousTryGetSinglePixelMemory(out var memory))
        {
            var copy = new TPixel[image.Width * image.Height];
            image.CopyPixelDataTo(copy);
            memory = copy;
        }

        LoadImage(memory, image.Width, image.Height, isTemporary);
    }

    /// <summary>Shows an image kept from before (see Tile.Caching) until the tile is loaded anew.</summary>
    internal void SetCachedImage(IImage image) => SetImage(image);

    /// <summary>Takes the image away from the tile; the caller owns it.</summary>
    internal IImage? DetachImage()
    {
        var image = Image;
        Image = null;
        return image;
    }

    private void SetImage(IImage image)
    {
        var old = Image;
        Image = image;
        (old as IDisposable)?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            (DetachImage() as IDisposable)?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>An image tile that also keeps, for each pixel, the block it shows (3 shorts a pixel: x, y, z).</summary>
public class AvaloniaImageTileWithHitTest(TileKey tileKey, int tileSize) : AvaloniaImageTile(tileKey, tileSize)
{
    public IMemoryOwner<short>? HitTestBuffer { get; private set; }

    /// <summary>Takes ownership of the buffer.</summary>
    public void SetHitTestBuffer(IMemoryOwner<short> buffer)
    {
        var old = HitTestBuffer;
        HitTestBuffer = buffer;
        old?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            HitTestBuffer?.Dispose();
            HitTestBuffer = null;
        }

        base.Dispose(disposing);
    }
}
