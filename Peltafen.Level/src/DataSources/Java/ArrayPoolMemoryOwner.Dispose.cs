/*
 * Returns the pooled array at most once: the interlocked exchange makes any later or concurrent
 * Dispose call do nothing.
 */
using Peltafen.Allocation;

namespace Peltafen.Level.DataSources.Java;

public partial class ArrayPoolMemoryOwner<T>
{
    private int _isDisposed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0 && data.Array is not null)
        {
            Allocator<T>.Shared.Return(data.Array);
        }
    }
}
