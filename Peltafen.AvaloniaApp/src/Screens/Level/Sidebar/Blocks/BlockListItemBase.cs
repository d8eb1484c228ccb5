/*
 * Base for block-list rows. It reads a block state's overground colour from the map engine once,
 * at construction, and renders the state's icon lazily at 32 and 150 pixels, turning the engine's
 * RGBA image into an Avalonia bitmap.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ReactiveUI;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks;

// A row of the block list: the icon of a block state drawn by the level engine and the colour the map gives it.
public abstract class BlockListItemBase : ReactiveObject
{
    /// <summary>
    /// Caches the task for each size, so each size is rendered once, on the first read of its
    /// property.
    /// </summary>
    private Task<Bitmap?>? _imageAsync;
    private Task<Bitmap?>? _largeImageAsync;

    protected BlockListItemBase(WorkspaceMap workspaceMap, int blockStateIndex)
    {
        WorkspaceMap = workspaceMap;
        BlockStateIndex = blockStateIndex;
        var color = workspaceMap.MapEngine?.StyleProvider.GetOvergroundStyle(blockStateIndex)?.BaseColor;
        // With no map engine, or no style for this state, the colour is transparent.
        BlockColor = color is { } c ? Color.FromArgb(c.A, c.R, c.G, c.B) : Colors.Transparent;
    }

    public WorkspaceMap WorkspaceMap { get; }

    public int BlockStateIndex { get; }

    public Color BlockColor { get; }

    public Task<Bitmap?> ImageAsync => _imageAsync ??= CreateImageAsync(32);

    public Task<Bitmap?> LargeImageAsync => _largeImageAsync ??= CreateImageAsync(150);

    private async Task<Bitmap?> CreateImageAsync(int pixelSize)
    {
        // With no level engine or no icon source, the image is null instead of an error.
        if (WorkspaceMap.LevelEngine?.BlockIconSource is not { } iconSource)
            return null;
        // Generation runs on the thread pool, and the image is disposed once its pixels are copied
        // out.
        using var image = await Task.Run(() => iconSource.GenerateAsync(BlockStateIndex, pixelSize));
        var pixels = new Rgba32[image.Width * image.Height];
        image.CopyPixelDataTo(pixels);
        // The stride is the width times four bytes (R, G, B, A), so a 32-pixel icon has rows of
        // 128 bytes.
        return BitmapExtensions.CreateBitmap(PixelFormat.Rgba8888, AlphaFormat.Unpremul,
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.AsSpan()).ToArray(),
            new PixelSize(image.Width, image.Height), new Vector(96, 96), image.Width * 4);
    }
}
