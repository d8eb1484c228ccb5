/*
 * Reads items from fixed-size buckets and creates missing buckets lazily under a lock.
 */
namespace Peltafen.Level.Registry.Blocks
{
    public partial class ConcurrentGrowArray<T>
    {
        public T GetItem(int index)
        {
            if ((uint)index >= (uint)_count)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range");
            }

            // index / BucketSize picks the bucket and the remainder picks the slot. Volatile.Read
            // returns the latest published value.
            return Volatile.Read(ref _buckets[index / BucketSize][index % BucketSize]);
        }

        private void EnsureBucket(int bucketIndex)
        {
            lock (_bucketLock)
            {
                // Using ??= inside the lock means concurrent callers create a given bucket only
                // once.
                _buckets[bucketIndex] ??= new T[BucketSize];
            }
        }
    }
}
