using System.Buffers;

namespace Peltafen.Allocation;

/// <summary>Memory rented from an array pool; Dispose gives the array back.</summary>
public interface IArrayPoolMemoryOwner<T> : IMemoryOwner<T>
{
    ArraySegment<T> ArraySegment { get; }
}
