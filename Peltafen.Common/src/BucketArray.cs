using System.Collections;

namespace Peltafen.Common;
public class BucketArray<T> : IEnumerable<KeyValuePair<int, T>>
{
	//To index into a bucket, use last 10 bits
	//To index into the bucket list, use the remaining high bits
	private readonly T[][] _array;

	public BucketArray(int bucketCount)
	{
		_array = new T[bucketCount][];
	}

	public ref T this[int index]
	{
		get { return ref (_array[index >> 10] ??= new T[1024])[index & 1023]; }
	}

	public void EnsureBucketCreatedForIndex(int index)
	{
		if (_array[index >> 10] == null)
			Interlocked.CompareExchange(ref _array[index >> 10], new T[1024], null);
	}

	public IEnumerator<KeyValuePair<int, T>> GetEnumerator()
	{
		for (var i = 0; i < _array.Length; i++)
		{
			var arr = _array[i];
			if (arr == null)
				continue;
			for (var j = 0; j < arr.Length; j++)
				yield return new KeyValuePair<int, T>((i << 10) + j, arr[j]);
		}
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
}
