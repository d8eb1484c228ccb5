/*
 * Reads little- and big-endian integers, floats and raw slices from a byte span in order, moving
 * Position forward after each read. Because it is a ref struct it lives only on the stack, and a
 * callee must receive it by ref for its reads to advance the caller's position.
 */
namespace Peltafen.Level.DataSources.Hytale;

using System.Buffers.Binary;
using System.Runtime.CompilerServices;

public ref struct SpanReader
{
	private ReadOnlySpan<byte> _buffer;

	public SpanReader(ReadOnlySpan<byte> buffer)
	{
		_buffer = buffer;
		Position = 0;
	}

	public int Position { get; private set; }
	public int Remaining => _buffer.Length - Position;
	public bool End => Remaining <= 0;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private ReadOnlySpan<byte> Take(int byteCount)
	{
		// Casting both values to uint turns a negative count into a huge number, so it fails the
		// same check. For example, with 3 bytes remaining, Take(4) and Take(-1) both throw and
		// leave Position unchanged.
		if ((uint)byteCount > (uint)Remaining)
			throw new ArgumentOutOfRangeException(nameof(byteCount), "Not enough data in buffer.");

		// The returned slice points into the original buffer; no bytes are copied.
		var result = _buffer.Slice(Position, byteCount);
		Position += byteCount;
		return result;
	}

	public byte ReadByte()
	{
		return Take(1)[0];
	}

	public short ReadInt16LE()
	{
		return BinaryPrimitives.ReadInt16LittleEndian(Take(2));
	}

	public ushort ReadUInt16LE()
	{
		return BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
	}

	public int ReadInt32LE()
	{
		return BinaryPrimitives.ReadInt32LittleEndian(Take(4));
	}

	public uint ReadUInt32LE()
	{
		return BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
	}

	public long ReadInt64LE()
	{
		return BinaryPrimitives.ReadInt64LittleEndian(Take(8));
	}

	public ulong ReadUInt64LE()
	{
		return BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
	}

	public short ReadInt16BE()
	{
		return BinaryPrimitives.ReadInt16BigEndian(Take(2));
	}

	public ushort ReadUInt16BE()
	{
		return BinaryPrimitives.ReadUInt16BigEndian(Take(2));
	}

	public int ReadInt32BE()
	{
		return BinaryPrimitives.ReadInt32BigEndian(Take(4));
	}

	public uint ReadUInt32BE()
	{
		return BinaryPrimitives.ReadUInt32BigEndian(Take(4));
	}

	public long ReadInt64BE()
	{
		return BinaryPrimitives.ReadInt64BigEndian(Take(8));
	}

	public ulong ReadUInt64BE()
	{
		return BinaryPrimitives.ReadUInt64BigEndian(Take(8));
	}

	/// <summary>
	/// Floats are rebuilt from their little-endian bit patterns; only little-endian float readers
	/// exist.
	/// </summary>
	public float ReadSingleLE()
	{
		return BitConverter.UInt32BitsToSingle(ReadUInt32LE());
	}

	public double ReadDoubleLE()
	{
		return BitConverter.UInt64BitsToDouble(ReadUInt64LE());
	}

	public ReadOnlySpan<byte> ReadBytes(int count)
	{
		return Take(count);
	}

	public void Skip(int count)
	{
		Take(count);
	}

	public void Reset(int position)
	{
		// Position may equal the buffer length, which puts the reader at End, and the uint cast
		// rejects negative positions.
		if ((uint)position > (uint)_buffer.Length)
			throw new ArgumentOutOfRangeException(nameof(position));

		Position = position;
	}
}
