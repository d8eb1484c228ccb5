/*
 * Holds one terrain render job: the block area, the zoom level, a cancellation token, and the
 * pixel and heightmap buffers that rendering fills. Its lifecycle runs in a fixed order. Prepare
 * allocates and initialises the buffers and then runs the optional prepare callback. Renderers
 * write into DestPixels and DestPixelHeightmap. Finish stores the result, awaits the finish
 * callback and always disposes the request. Because Finish disposes the request, a later direct
 * Dispose call throws ObjectDisposedException. TerrainRenderResult carries the outcome counters
 * passed to Finish.
 */
using System.Buffers;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Core.Processing
{
  /// <summary>
  /// Render request
  /// Always Dispose me
  /// </summary>
  public class TerrainRenderRequest<TPixel> : IDisposable where TPixel : unmanaged, IPixel<TPixel>
  {
    private readonly Action<TerrainRenderRequest<TPixel>>? _prepareFunc;
    private IMemoryOwner<TPixel>? _destMemoryOwner;
    private IMemoryOwner<int>? _destPixelHeightmapMemoryOwner;
    private readonly Func<TerrainRenderRequest<TPixel>, Task> _finishFunc;

    /// <summary>
    /// This is an int rather than a bool so that Interlocked.CompareExchange can make the first
    /// Dispose call the only one that proceeds.
    /// </summary>
    private int _disposed;
    private bool _isPrepared;

    public TerrainRenderRequest(
      BlockRect blockRect,
      int zoomLevel,
      CancellationToken ctsToken,
      int groupId,
      Func<TerrainRenderRequest<TPixel>, Task> finishFunc,
      Action<TerrainRenderRequest<TPixel>>? prepareFunc = null
    )
    {
      BlockRect = blockRect;
      DestX = 0;
      DestY = 0;
      DestStride = 0;
      ZoomLevel = zoomLevel;
      CtsToken = ctsToken;
      GroupId = groupId;
      _finishFunc = finishFunc;
      _prepareFunc = prepareFunc;
    }

    public int GroupId { get; }
    public BlockRect BlockRect { get; }
    public Memory<TPixel> DestPixels { get; private set; }
    public Memory<int>? DestPixelHeightmap { get; private set; }
    public IntSize PixelSize { get; private set; }
    public int DestStride { get; private set; }
    public int DestX { get; }
    public int DestY { get; }
    public int ZoomLevel { get; }
    public CancellationToken CtsToken { get; }
    public TerrainRenderResult Result { get; private set; } = null!;

    public async Task Finish(TerrainRenderResult result)
    {
      Result = result;
      try
      {
        // The finally block returns the buffers even when the finish callback throws.
        await _finishFunc(this).ConfigureAwait(false);
      }
      finally
      {
        Dispose();
      }
    }

    public void Prepare()
    {
      _isPrepared = true;

      // These update process-wide counters of live prepared requests and the peak number seen.
      // Dispose reverses the increment only when _isPrepared is set.
      Interlocked.Increment(ref TerrainRenderRequest.InstanceCount);
      if (TerrainRenderRequest.InstanceCount > TerrainRenderRequest.MaxInstanceCount)
      {
        TerrainRenderRequest.MaxInstanceCount = TerrainRenderRequest.InstanceCount;
      }

      // The buffer dimensions are the block rect scaled by the zoom level. Pixels and heightmap
      // both get Width*Height entries, and the stride equals the width, so rows are packed with no
      // padding.
      var blockSize = BlockRect.ScaleBy(ZoomLevel).Size;

      PixelSize = new IntSize(blockSize.Width, blockSize.Height);
      _destMemoryOwner = Allocator<TPixel>.Shared.Allocate(PixelSize.Width * PixelSize.Height);
      DestStride = PixelSize.Width;
      // Slicing to exactly Width*Height keeps DestPixels the size of the image, whatever length
      // the allocated block has.
      DestPixels = _destMemoryOwner.Memory.Slice(0, PixelSize.Width * PixelSize.Height);
      DestPixels.Span.Fill(SixLabors.ImageSharp.Color.Transparent.ToPixel<TPixel>());

      _destPixelHeightmapMemoryOwner = Allocator<int>.Shared.Allocate(PixelSize.Width * PixelSize.Height);
      DestPixelHeightmap = _destPixelHeightmapMemoryOwner.Memory.Slice(0, PixelSize.Width * PixelSize.Height);
      // Every heightmap entry holds int.MaxValue until rendering writes a height there.
      DestPixelHeightmap.Value.Span.Fill(int.MaxValue);

      // The callback runs last, so it already sees the allocated and cleared buffers.
      _prepareFunc?.Invoke(this);
    }

    public void Dispose()
    {
      ObjectDisposedException.ThrowIf(Interlocked.CompareExchange(ref _disposed, 1, 0) != 0, this);

      if (_isPrepared)
      {
        Interlocked.Decrement(ref TerrainRenderRequest.InstanceCount);
      }

      _destMemoryOwner?.Dispose();
      _destMemoryOwner = null;
      // The null array converts to an empty Memory, so DestPixels can no longer reach the returned
      // buffer.
      DestPixels = (TPixel[])null!;

      _destPixelHeightmapMemoryOwner?.Dispose();
      _destPixelHeightmapMemoryOwner = null;
      DestPixelHeightmap = null;
    }
  }

  public class TerrainRenderResult
  {
    /// <summary>
    /// These are plain public fields filled in by the renderer. RenderedPixelRect is in pixel space
    /// rather than block coordinates.
    /// </summary>
    public bool IsCompletedSuccessfully;
    public IntRect RenderedPixelRect;
    public int RenderedChunks;
    public int FailedChunks;
    public int ChunkLoadErrors;
    public int ChunkRenderErrors;
  }
}
