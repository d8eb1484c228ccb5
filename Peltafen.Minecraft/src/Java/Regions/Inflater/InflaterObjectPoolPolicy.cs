using Microsoft.Extensions.ObjectPool;

namespace Peltafen.Minecraft.FileFormats.Java.Inflater;

/// <summary>
/// Pools zlib inflaters: creates them and resets them on return.
/// </summary>
public class InflaterObjectPoolPolicy : PooledObjectPolicy<ICSharpCode.SharpZipLib.Zip.Compression.Inflater>
{
    public override ICSharpCode.SharpZipLib.Zip.Compression.Inflater Create() => new();

    public override bool Return(ICSharpCode.SharpZipLib.Zip.Compression.Inflater inflater)
    {
        // Reset clears state left from the previous stream; returning true lets every inflater go
        // back into the pool.
        inflater.Reset();
        return true;
    }
}
