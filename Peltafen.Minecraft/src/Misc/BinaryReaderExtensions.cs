/*
 * Reads exact-length arrays from a BinaryReader and throws EndOfStreamException when the input
 * runs short, instead of returning a partial result.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;

namespace Peltafen.Minecraft.Misc;

public static class BinaryReaderExtensions
{
	public static byte[] ReadByteArray(this BinaryReader reader,
	                                   int               count)
	{
		// ReadBytes returns fewer bytes at the end of the stream, hence the length check.
		var temp = reader.ReadBytes(count);
		if (temp.Length != count)
			throw new EndOfStreamException();
		return temp;
	}

	public static unsafe short[] ReadInt16Array(this BinaryReader reader,
	                                            int               count)
	{
		// The new array is pinned and viewed as raw bytes so that ReadExactly fills it straight
		// from BaseStream. Elements keep the stream's byte order with no swapping, and a count of
		// 0 reads nothing. The other array readers work the same way.
		var temp        = new short[count];
		var tempMemory  = temp.AsMemory();
		using var pin   = tempMemory.Pin();
		Span<byte> span = new(pin.Pointer, temp.Length * sizeof(short));
		reader.BaseStream.ReadExactly(span);
		return temp;
	}

	public static unsafe int[] ReadInt32Array(this BinaryReader reader,
	                                          int               count)
	{
		var temp        = new int[count];
		var tempMemory  = temp.AsMemory();
		using var pin   = tempMemory.Pin();
		Span<byte> span = new(pin.Pointer, temp.Length * sizeof(int));
		reader.BaseStream.ReadExactly(span);
		return temp;
	}

	public static unsafe long[] ReadInt64Array(this BinaryReader reader,
	                                           int               count)
	{
		var temp        = new long[count];
		var tempMemory  = temp.AsMemory();
		using var pin   = tempMemory.Pin();
		Span<byte> span = new(pin.Pointer, temp.Length * sizeof(long));
		reader.BaseStream.ReadExactly(span);
		return temp;
	}
}
