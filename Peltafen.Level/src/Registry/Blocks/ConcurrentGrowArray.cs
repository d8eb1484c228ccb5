using System.Threading;

namespace Peltafen.Level.Registry.Blocks
{
    /// <summary>
    /// A structure suitable for concurrent reads and writes.
    /// It has a maximum capacity of 1024 buckets of each 4096 elements (4.194.304)
    /// </summary>
    public partial class ConcurrentGrowArray<T> where T : class
    {
        /// <summary>
        /// Starts at -1 so the first increment hands out index 0.
        /// </summary>
        private volatile int _nextIndex = -1;
        private const int BucketSize = 4096;
        private const int MaxBucketCount = 1024;

        private readonly T[][] _buckets = new T[MaxBucketCount][];
        private readonly object _bucketLock = new object();

        // Expose count as volatile for lock-free read
        private volatile int _count = 0;

        /// <summary>
        /// Count rises only after the item is written, so it can lag indexes already returned.
        /// </summary>
        public int Count => _count;

        public int AddItem(T item)
        {
            int idx = Interlocked.Increment(ref _nextIndex);
            int bucketIndex = idx / BucketSize;

            // Past index 4,194,303 every call throws, and Count is not increased.
            if (bucketIndex >= MaxBucketCount)
            {
                throw new IndexOutOfRangeException("ConcurrentGrowArray is full");
            }

            // For example, idx 5000 gives bucket 1, slot 904.
            int itemIndex = idx % BucketSize;

            // Ensure the bucket is allocated
            if (_buckets[bucketIndex] == null)
            {
                EnsureBucket(bucketIndex);
            }

            // Use an explicit volatile write to ensure publication
            Volatile.Write(ref _buckets[bucketIndex][itemIndex], item);

            // Atomically update the logical count
            Interlocked.Increment(ref _count);

            return idx;
        }
    }
}
