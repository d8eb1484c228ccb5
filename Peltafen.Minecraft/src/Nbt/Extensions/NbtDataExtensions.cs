/*
 * Turns a scalar tag's raw payload bytes into a string, a long or a double. The byte order comes
 * from the format: Big reads big-endian and every other format reads little-endian. The three
 * methods call one another. A float asked for as a long is first read as a double and then cut
 * off, and a byte asked for as a double goes through GetAsLong.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Minecraft.Nbt.Extensions;

/// <summary>
/// Reads the raw data of a scalar tag (string bytes without their length, or a number in the format's byte order).
/// </summary>
public static class NbtDataExtensions
{
	public static string GetAsString(this ReadOnlySpan<byte> data, TagType type, BinaryNbtFormat format)
		=> type switch
		   {
			   TagType.String => Encoding.UTF8.GetString(data),
			   TagType.Float or TagType.Double => data.GetAsDouble(type, format).ToString(CultureInfo.InvariantCulture),
			   _ => data.GetAsLong(type, format).ToString(CultureInfo.InvariantCulture)
		   };

	public static long GetAsLong(this ReadOnlySpan<byte> data, TagType type, BinaryNbtFormat format)
	{
		var big = format == BinaryNbtFormat.Big;
		return type switch
		       {
			       TagType.Byte => (sbyte)data[0],
			       TagType.Short => big ? BinaryPrimitives.ReadInt16BigEndian(data) : BinaryPrimitives.ReadInt16LittleEndian(data),
			       TagType.Int => big ? BinaryPrimitives.ReadInt32BigEndian(data) : BinaryPrimitives.ReadInt32LittleEndian(data),
			       TagType.Long => big ? BinaryPrimitives.ReadInt64BigEndian(data) : BinaryPrimitives.ReadInt64LittleEndian(data),
			       TagType.Float or TagType.Double => (long)data.GetAsDouble(type, format),
			       TagType.String => long.Parse(Encoding.UTF8.GetString(data), CultureInfo.InvariantCulture),
			       _ => throw new NotSupportedException($"Cannot read tag type {type} as a number.")
		       };
	}

	public static double GetAsDouble(this ReadOnlySpan<byte> data, TagType type, BinaryNbtFormat format)
	{
		var big = format == BinaryNbtFormat.Big;
		return type switch
		       {
			       TagType.Float => big ? BinaryPrimitives.ReadSingleBigEndian(data) : BinaryPrimitives.ReadSingleLittleEndian(data),
			       TagType.Double => big ? BinaryPrimitives.ReadDoubleBigEndian(data) : BinaryPrimitives.ReadDoubleLittleEndian(data),
			       TagType.String => double.Parse(Encoding.UTF8.GetString(data), CultureInfo.InvariantCulture),
			       _ => data.GetAsLong(type, format)
		       };
	}
}
