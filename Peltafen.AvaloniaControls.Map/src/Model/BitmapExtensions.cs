/*
 * Builds an Avalonia Bitmap from raw pixel bytes by pinning the buffer and passing its address
 * with format, size, DPI and row stride.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Peltafen.AvaloniaControls.Map.Model;

public static class BitmapExtensions
{
    public static unsafe Bitmap CreateBitmap(PixelFormat pixelFormat, AlphaFormat alphaFormat, ReadOnlyMemory<byte> data, PixelSize pixelSize, Vector dpi, int rowBytes)
    {
        // Height times stride must fit in the buffer; for example, 256 rows of 1024 bytes need at
        // least 262144 bytes.
        if (pixelSize.Height* rowBytes > data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(data), "Buffer is too small for the image size");
        }
        // The pin lasts only until this method returns.
        using var pin = data.Pin();
        
        return new Bitmap(pixelFormat, alphaFormat, new IntPtr(pin.Pointer),
            pixelSize, dpi, rowBytes);
    }
}
