using System.Buffers;
using System.Runtime.CompilerServices;

namespace Peltafen.Allocation;

public sealed class Allocator<T>
{
    public static Allocator<T> Shared { get; } = new();

    private readonly ArrayPool<T> _pool = ArrayPool<T>.Shared;

    public T[] Rent(int minimumLength) => _pool.Rent(minimumLength);

    // callers name the flag either clearArray or zeroArray
    public void Return(T[] array, bool clearArray = false, bool zeroArray = false) => _pool.Return(array, clearArray || zeroArray);

    /// <summary>Rents an array and owns exactly <paramref name="length"/> items of it.</summary>
    public IArrayPoolMemoryOwner<T> Allocate(int length) => CreateOwner(Rent(length), 0, length);

    /// <summary>Takes over a rented array; disposing the owner returns it.</summary>
    public IArrayPoolMemoryOwner<T> CreateOwner(T[] array, int offset, int length) => new Owner(this, new ArraySegment<T>(array, offset, length));

    private sealed class Owner(Allocator<T> allocator, ArraySegment<T> segment) : IArrayPoolMemoryOwner<T>
    {
        private T[]? _array = segment.Array;

        public ArraySegment<T> ArraySegment => segment;

        public Memory<T> Memory => segment.AsMemory();

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _array, null) is { } array)
                allocator.Return(array, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
        }
    }
}
