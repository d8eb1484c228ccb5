/*
 * Per-chunk scratch for ShadowMap generation: a pooled byte writer (24 KiB to start) and the
 * highest top Y seen, where short.MinValue means none yet.
 */
using System;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance.Buffers;

namespace Peltafen.Core.Render.Terrain;

public class ShadowMapChunkContext : IDisposable
{

    public ArrayPoolBufferWriter<byte> Writer = new(1024*24);
    public short MaxElevation = short.MinValue;

    public void Dispose()
    {
        Writer.Dispose();
    }
}
