/*
 * Holds three Height-by-Width grids of shorts (elevations, depths and a cave map) for one block
 * rectangle, backed by arrays rented from a shared allocator. It also counts live instances and
 * records the peak count. Dispose returns the arrays, and any Span2D taken from the properties
 * then points at memory the pool may hand to other users.
 */
using System;
using System.Threading;
using CommunityToolkit.HighPerformance;
using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain
{
    public class ElevationMap : IDisposable
    {
        private bool _isDisposed;
        /// <summary>
        /// The live count is raised in the constructor and lowered in Dispose, so a map that is
        /// never disposed stays counted.
        /// </summary>
        public static int InstanceCount;
        public static int MaxInstanceCount;

        private readonly short[] _Elevations;
        private readonly short[] _Depths;
        private readonly short[] _CaveMap;

        private readonly Memory2D<short> _elevationsMem;
        private readonly Memory2D<short> _depthsMem;
        private readonly Memory2D<short> _caveMapMem;


        public ElevationMap(BlockRect blockRect)
        {
            BlockRect = blockRect;
            var instances = Interlocked.Increment(ref InstanceCount);
            if (MaxInstanceCount < instances)
                MaxInstanceCount = instances;
            // One cell per block column, for example a 16 by 16 rect gives 256 shorts per grid.
            int length = BlockRect.Width * BlockRect.Height;
            _Elevations = Allocator<short>.Shared.Rent(length);
            _Depths = Allocator<short>.Shared.Rent(length);
            _CaveMap = Allocator<short>.Shared.Rent(length);

            // Rows are Height and columns are Width, so an index is [z offset, x offset] in
            // row-major order.
            _elevationsMem = _Elevations.AsMemory().AsMemory2D(blockRect.Height, blockRect.Width);
            _depthsMem = _Depths.AsMemory().AsMemory2D(blockRect.Height, blockRect.Width);
            _caveMapMem = _CaveMap.AsMemory().AsMemory2D(blockRect.Height, blockRect.Width);

            // Only the first length entries are reset. short.MinValue marks a column whose
            // elevation has not been set yet.
            _Elevations.AsSpan(0, length).Fill(short.MinValue);
            _Depths.AsSpan(0, length).Fill(0);
            _CaveMap.AsSpan(0, length).Fill(0);

            // Inverted start values so the first real elevation a caller writes through the
            // setters replaces both.
            MaxElevation = short.MinValue;
            MinElevation = short.MaxValue;
        }

        public BlockRect BlockRect { get; }

        public Span2D<short> Elevations => _elevationsMem.Span;
        public Span2D<short> Depths => _depthsMem.Span;
        public Span2D<short> CaveMap => _caveMapMem.Span;

        public short MaxElevation { get; set; }

        public short MinElevation { get; set; }

        public void Dispose()
        {
            // Repeated calls are ignored, so the arrays are returned and the count is lowered only
            // once.
            if (_isDisposed)
                return;
            _isDisposed = true;
            Allocator<short>.Shared.Return(_Elevations, false);
            Allocator<short>.Shared.Return(_Depths, false);
            Allocator<short>.Shared.Return(_CaveMap, false);
            Interlocked.Decrement(ref InstanceCount);
        }
    }
}
