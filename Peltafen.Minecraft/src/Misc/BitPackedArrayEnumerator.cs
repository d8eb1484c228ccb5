/*
 * Yields fixed-width unsigned values packed low bits first into a long array, one per MoveNext,
 * from a chosen element onward. Fetch loads the next long into a shift buffer that MoveNext
 * consumes, and a value may straddle two longs.
 */
using System.Collections;

namespace Peltafen.Minecraft.Misc;

/// <summary>
/// Extracts bit packed data from long arrays as indexes. Recommended for non-contiguous values only as it is inherently
/// slower than copying the whole array and processing it from memory.
/// </summary>
public class BitPackedArrayEnumerator : IEnumerator<int>
{
    /// <summary>
    /// Bit mask used for extracting bit packed ushorts.
    /// </summary>
    private readonly long _mask;

    private int _arrayIndex;
    private int _bitsAvailable;
    private long _buffer;

    private bool _disposed;

    public BitPackedArrayEnumerator(long[] array, int bitsPerValue, int arrayStartIndex = 0)
    {
        // Widths of 32 or more are rejected, so every value fits the int Current.
        if(bitsPerValue < 1 || bitsPerValue >= 64 || bitsPerValue >= 32)
            throw new ArgumentOutOfRangeException(nameof(bitsPerValue));

        if(arrayStartIndex < 0 || arrayStartIndex >= array.Length)
            throw new ArgumentOutOfRangeException(nameof(arrayStartIndex));

        Array = array;
        BitsPerValue = bitsPerValue;
        ArrayStartIndex = arrayStartIndex;
        // For 5 bits per value the mask is 31, binary 11111.
        _mask = (1L << BitsPerValue) - 1;
        Reset();
    }

    public int ArrayStartIndex { get; }
    public int BitsPerValue { get; }
    public int Current { get; private set; }

    protected long[] Array { get; }

    object IEnumerator.Current => Current;

    public void Dispose()
    {
        _disposed = true;
    }

    public bool MoveNext()
    {
        if(_disposed) throw new ObjectDisposedException(nameof(BitPackedArrayEnumerator));
        // No bits left means the previous long is fully used, so the next is loaded; past the
        // array end enumeration stops.
        if(_bitsAvailable == 0 && !Fetch())
            return false;

        if(_bitsAvailable >= BitsPerValue)
        {
            Current = (int)(_buffer & _mask);
            _buffer >>= BitsPerValue;
            _bitsAvailable -= BitsPerValue;
            return true;
        }

        // Only part of a value remains: with 5 bits, 12 values use 60 bits and leave 4, so value
        // 13 takes those 4 plus 1 low bit of the next long, shifted up by 4.
        var lastBuffer = _buffer;
        var lastBitsAvailable = _bitsAvailable;

        // Leftover bits with no following long are dropped.
        if(!Fetch())
            return false;

        Current = (int)((_buffer << lastBitsAvailable & _mask) | (lastBuffer & ((1L << lastBitsAvailable) - 1)));
        _buffer >>= BitsPerValue - lastBitsAvailable;
        _bitsAvailable -= BitsPerValue - lastBitsAvailable;

        return true;
    }

    public void Reset()
    {
        if(_disposed) throw new ObjectDisposedException(nameof(BitPackedArrayEnumerator));
        _bitsAvailable = 0;
        // One before the start, so the first Fetch lands on ArrayStartIndex.
        _arrayIndex = ArrayStartIndex - 1;
        Current = 0;
    }

    private bool Fetch()
    {
        if(_disposed) throw new ObjectDisposedException(nameof(BitPackedArrayEnumerator));
        ++_arrayIndex;

        if(_arrayIndex >= Array.Length)
        {
            _bitsAvailable = 0;
            return false;
        }

        _buffer = Array[_arrayIndex];
        _bitsAvailable = 64;

        return true;
    }
}
