/*
 * Wraps an array segment so it can be handed out where an IMemoryOwner<T> is expected.
 */
using System.Buffers;

namespace Peltafen.Level.DataSources.Java;

public partial class ArrayPoolMemoryOwner<T>(ArraySegment<T> data) : IMemoryOwner<T>
{
    public Memory<T> Memory => data.AsMemory();
}
