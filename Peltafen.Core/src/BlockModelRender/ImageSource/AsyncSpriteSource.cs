/*
 * Adapts two delegates to ISpriteSource. Sprite requests go straight to the image function, and
 * opacity uses the optional second function. Without that function, every position reports not
 * opaque.
 */
using SixLabors.ImageSharp;

using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.BlockModelRender.ImageSource;

internal class AsyncSpriteSource : ISpriteSource
{
    public AsyncSpriteSource(
        Func<int, int, int, Task<IRef<Image<Rgba32>>?>> func,
        Func<int, int, int, bool>? opaqueFunc)
    {
        _func = func;
        _opaqueFunc = opaqueFunc;
    }

    public Task<IRef<Image<Rgba32>>?> GetSprite(int x, int y, int z)
        => _func(x, y, z);

    public bool IsOpaque(int x, int y, int z)
        => _opaqueFunc?.Invoke(x, y, z) ?? false;

    private readonly Func<int, int, int, Task<IRef<Image<Rgba32>>?>> _func;
    private readonly Func<int, int, int, bool>? _opaqueFunc;
}
