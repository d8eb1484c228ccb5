/*
 * Rents an array from the shared allocator wrapped as a segment of exactly the requested length,
 * and returns a segment's whole underlying array to that allocator.
 */
using System;
using Peltafen.Allocation;

namespace Peltafen.Level.DataSources.Java.Flattened;

public static class ArraySegmentPoolExtensions
{
    public static void Return<T>(this ArraySegment<T> arraySegment, bool clearArray = false)
    {
        Allocator<T>.Shared.Return(arraySegment.Array, clearArray);
    }

    public static ArraySegment<T> Allocate<T>(int length)
    {
        return new ArraySegment<T>(Allocator<T>.Shared.Rent(length), 0, length);
    }
}
