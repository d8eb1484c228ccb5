/*
 * Reads big-endian numbers from a BinaryReader by reading the value in the reader's own order and
 * passing it through ByteOrderTools.FromBigEndian.
 */
using System;
using System.IO;

namespace Peltafen.Minecraft.Misc;

public static class BigEndianReaderExtensions
{
	/// <summary>
	/// The double and float readers reuse the integer readers and then reinterpret the same bits,
	/// so no numeric conversion takes place.
	/// </summary>
	public static double ReadBigEndianDouble(this BinaryReader reader)
		=> BitConverter.Int64BitsToDouble(reader.ReadBigEndianInt64());

	public static float ReadBigEndianFloat(this BinaryReader reader)
		=> BitConverter.Int32BitsToSingle(reader.ReadBigEndianInt32());

	public static short ReadBigEndianInt16(this BinaryReader reader)
		=> ByteOrderTools.FromBigEndian(reader.ReadInt16());

	public static int ReadBigEndianInt32(this BinaryReader reader)
		=> ByteOrderTools.FromBigEndian(reader.ReadInt32());

	public static long ReadBigEndianInt64(this BinaryReader reader)
		=> ByteOrderTools.FromBigEndian(reader.ReadInt64());

	public static ushort ReadBigEndianUInt16(this BinaryReader reader)
		=> ByteOrderTools.FromBigEndian(reader.ReadUInt16());

	public static uint ReadBigEndianUInt32(this BinaryReader reader)
		=> ByteOrderTools.FromBigEndian(reader.ReadUInt32());

	public static ulong ReadBigEndianUInt64(this BinaryReader reader)
		=> ByteOrderTools.FromBigEndian(reader.ReadUInt64());
}
