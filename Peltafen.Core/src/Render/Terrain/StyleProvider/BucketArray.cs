/*
 * Indexes in buckets of 1024, so index 2050 reads bucket 2, slot 2, by reference.
 */
namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class BucketArray<T>
{
    private readonly T[][] _array;

    public BucketArray(int maxBucketCount)
    {
        _array = new T[maxBucketCount][];
    }

    public ref T this[int index] => ref _array[index >> 10][index & 1023];
}
