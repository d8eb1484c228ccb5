/*
 * Reads NBT tags as plain .NET values. Each single-tag converter switches on the tag's TagType,
 * casts to the matching node class and converts or widens its Data, throwing NotSupportedException
 * for types it does not accept. The path overloads resolve a slash- or backslash-separated path
 * with GetTag, which throws NodeNotFoundException when nothing is found, and then call the
 * converter. The Def variants use FindTag and return the default only when the path is missing, so
 * a tag of the wrong type or unparseable text still throws. The 2D and 3D readers reshape a flat
 * array in row-major order.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Peltafen.Minecraft.Nbt.Extensions;

public static class TagAccessorExtensions
{
	/// <summary>
	/// Numeric tags convert to true when nonzero. String tags are parsed by Convert.ToBoolean,
	/// which accepts "True" or "False" in any case and throws FormatException on anything else, so
	/// "1" fails. Compound, list, array and end tags throw.
	/// </summary>
	public static bool GetAsBool(this TagNode tag)
	{
		return tag.GetTagType() switch
		       {
			       TagType.String => Convert.ToBoolean(((TagNodeString)tag).Data, CultureInfo.InvariantCulture),
			       TagType.Byte => Convert.ToBoolean(((TagNodeByte)tag).Data),
			       TagType.Double => Convert.ToBoolean(((TagNodeDouble)tag).Data),
			       TagType.Float => Convert.ToBoolean(((TagNodeFloat)tag).Data),
			       TagType.Int => Convert.ToBoolean(((TagNodeInt)tag).Data),
			       TagType.Long => Convert.ToBoolean(((TagNodeLong)tag).Data),
			       TagType.Short => Convert.ToBoolean(((TagNodeShort)tag).Data),
			       _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as bool."),
		       };
	}

	/// <summary>
	/// Throws NodeNotFoundException when the path is missing, and NotSupportedException or
	/// FormatException from the conversion.
	/// </summary>
	public static bool GetAsBool(this TagNodeCompound tag,
	                             string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsBool();
	}

	/// <summary>
	/// Returns a nullable so that a missing path maps to null when no default is given.
	/// </summary>
	public static bool? GetAsBoolDef(this TagNodeCompound tag,
	                                 string               path,
	                                 bool?                defaultValue = null)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsBool();
	}

	public static byte[,] GetAsByte2DArray(this TagNodeCompound tag,
	                                       string               path,
	                                       int                  dim1,
	                                       int                  dim2)
	{
		var node = tag.GetTag(path);
		return node.GetAsByte2DArray(dim1, dim2);
	}

	/// <summary>
	/// The length must equal dim0 * dim1 exactly, so short data is rejected as well as long data.
	/// BlockCopy fills the result row by row: with dim0 2 and dim1 3, flat[4] lands at [1, 1]. The
	/// result is a new array and is not shared with the tag.
	/// </summary>
	public static byte[,] GetAsByte2DArray(this TagNode tag,
	                                       int          dim0,
	                                       int          dim1)
	{
		// GetAsByteArray throws unless the tag is a ByteArray, so lists of bytes are not accepted
		// here.
		var flat = tag.GetAsByteArray();
		if (flat.Length != dim0 * dim1)
			throw new InvalidDataException($"Data length ({flat.Length}) is longer than excepted ({dim0 * dim1})");
		var result = new byte[dim0, dim1];
		Buffer.BlockCopy(flat, 0, result, 0, flat.Length);
		return result;
	}

	public static byte[,] GetAsByte2DArrayDef(this TagNodeCompound tag,
	                                          string               path,
	                                          int                  dim0,
	                                          int                  dim1,
	                                          byte[,]              defaultValue = default)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsByte2DArray(dim0, dim1) ?? defaultValue;
	}

	public static byte[,,] GetAsByte3DArray(this TagNodeCompound tag,
	                                        string               path,
	                                        int                  dim1,
	                                        int                  dim2,
	                                        int                  dim3)
	{
		var node = tag.GetTag(path);
		return node.GetAsByte3DArray(dim1, dim2, dim3);
	}

	/// <summary>
	/// Works like the 2D form with a third axis: flat[(i * dim1 + j) * dim2 + k] lands at [i, j,
	/// k]. With dims 2, 3 and 4, flat[17] goes to [1, 1, 1].
	/// </summary>
	public static byte[,,] GetAsByte3DArray(this TagNode tag,
	                                        int          dim0,
	                                        int          dim1,
	                                        int          dim2)
	{
		var flat = tag.GetAsByteArray();
		if (flat.Length != dim0 * dim1 * dim2)
			throw new InvalidDataException($"Data length ({flat.Length}) is longer than expected ({dim0 * dim1 * dim2})");
		var result = new byte[dim0, dim1, dim2];
		Buffer.BlockCopy(flat, 0, result, 0, flat.Length);
		return result;
	}

	public static byte[,,] GetAsByte3DArrayDef(this TagNodeCompound tag,
	                                           string               path,
	                                           int                  dim0,
	                                           int                  dim1,
	                                           int                  dim2,
	                                           byte[,,]             defaultValue = default)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsByte3DArray(dim0, dim1, dim2) ?? defaultValue;
	}

	public static byte[] GetAsByteArray(this TagNodeCompound tag,
	                                    string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsByteArray();
	}

	/// <summary>
	/// Only ByteArray tags are accepted, and the tag's own array is returned, so writes to the
	/// result change the tag.
	/// </summary>
	public static byte[] GetAsByteArray(this TagNode tag)
		=> tag.GetTagType() switch
		   {
			   TagType.ByteArray => ((TagNodeByteArray)tag).Data,
			   _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as byte array."),
		   };

	public static byte[] GetAsByteArrayDef(this TagNodeCompound tag,
	                                       string               path,
	                                       byte[]               defaultValue = default)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsByteArray() ?? defaultValue;
	}

	public static double GetAsDouble(this TagNodeCompound tag,
	                                 string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsDouble();
	}

	/// <summary>
	/// Numbers widen to double, and longs above 2^53 may lose precision. Strings are parsed with
	/// the invariant culture, so a dot is the decimal separator whatever the current culture is.
	/// </summary>
	public static double GetAsDouble(this TagNode tag)
	{
		return tag.GetTagType() switch
		       {
			       TagType.String => Convert.ToDouble(((TagNodeString)tag).Data, CultureInfo.InvariantCulture),
			       TagType.Byte => ((TagNodeByte)tag).Data,
			       TagType.Double => ((TagNodeDouble)tag).Data,
			       TagType.Float => ((TagNodeFloat)tag).Data,
			       TagType.Int => ((TagNodeInt)tag).Data,
			       TagType.Long => ((TagNodeLong)tag).Data,
			       TagType.Short => ((TagNodeShort)tag).Data,
			       _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as double."),
		       };
	}

	public static double? GetAsDoubleDef(this TagNodeCompound tag,
	                                     string               path,
	                                     double?              defaultValue = null)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsDouble();
	}

	public static float GetAsFloat(this TagNodeCompound tag,
	                               string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsFloat();
	}

	/// <summary>
	/// Doubles are narrowed to float and may round or become infinity. Ints and longs above 2^24
	/// may lose precision.
	/// </summary>
	public static float GetAsFloat(this TagNode tag)
	{
		return tag.GetTagType() switch
		       {
			       TagType.String => Convert.ToSingle(((TagNodeString)tag).Data, CultureInfo.InvariantCulture),
			       TagType.Byte => ((TagNodeByte)tag).Data,
			       TagType.Double => (float)((TagNodeDouble)tag).Data,
			       TagType.Float => ((TagNodeFloat)tag).Data,
			       TagType.Int => ((TagNodeInt)tag).Data,
			       TagType.Long => ((TagNodeLong)tag).Data,
			       TagType.Short => ((TagNodeShort)tag).Data,
			       _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as float."),
		       };
	}

	public static float? GetAsFloatDef(this TagNodeCompound tag,
	                                   string               path,
	                                   float?               defaultValue = null)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsFloat();
	}

	public static int GetAsInt(this TagNodeCompound tag,
	                           string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsInt();
	}

	/// <summary>
	/// Double and Float tags are not accepted and throw. A Long tag is narrowed by a cast, so
	/// values outside the int range do not survive. Strings must be whole numbers: "1.5" throws
	/// FormatException.
	/// </summary>
	public static int GetAsInt(this TagNode tag)
	{
		return tag.GetTagType() switch
		       {
			       TagType.String => Convert.ToInt32(((TagNodeString)tag).Data, CultureInfo.InvariantCulture),
			       TagType.Byte => ((TagNodeByte)tag).Data,
			       TagType.Int => ((TagNodeInt)tag).Data,
			       TagType.Long => (int)((TagNodeLong)tag).Data,
			       TagType.Short => ((TagNodeShort)tag).Data,
			       _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as int."),
		       };
	}

	public static int[,] GetAsInt2DArray(this TagNodeCompound tag,
	                                     string               path,
	                                     int                  dim1,
	                                     int                  dim2)
	{
		var node = tag.GetTag(path);
		return node.GetAsInt2DArray(dim1, dim2);
	}

	/// <summary>
	/// Accepts whatever GetAsIntArray accepts, including lists. BlockCopy counts bytes, hence the
	/// factor of 4: 6 ints copy 24 bytes.
	/// </summary>
	public static int[,] GetAsInt2DArray(this TagNode tag,
	                                     int          dim0,
	                                     int          dim1)
	{
		var flat = tag.GetAsIntArray();
		if (flat.Length != dim0 * dim1)
			throw new InvalidDataException($"Data length ({flat.Length}) is longer than expected ({dim0 * dim1})");
		var result = new int[dim0, dim1];
		Buffer.BlockCopy(flat, 0, result, 0, flat.Length * 4);
		return result;
	}

	public static int[,] GetAsInt2DArrayDef(this TagNodeCompound tag,
	                                        string               path,
	                                        int                  dim0,
	                                        int                  dim1,
	                                        int[,]               defaultValue = default)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsInt2DArray(dim0, dim1) ?? defaultValue;
	}

	public static int[] GetAsIntArray(this TagNodeCompound tag,
	                                  string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsIntArray();
	}

	/// <summary>
	/// A List tag is converted element by element through GetAsInt into a new array, so lists of
	/// bytes, shorts, longs or numeric strings work. An IntArray tag returns its own array, which
	/// stays shared with the tag. LongArray tags are not accepted.
	/// </summary>
	public static int[] GetAsIntArray(this TagNode tag)
		=> tag.GetTagType() switch
		   {
			   TagType.List => ((TagNodeList)tag).Nodes.Select(n => n.GetAsInt())
			                                     .ToArray(),
			   TagType.IntArray => ((TagNodeIntArray)tag).Data,
			   _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as int array.")
		   };

	public static int[] GetAsIntArrayDef(this TagNodeCompound tag,
	                                     string               path,
	                                     int[]                defaultValue = default)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsIntArray() ?? defaultValue;
	}

	/// <summary>
	/// Like GetAsBoolDef, only a missing path yields the default: a Double tag found at the path
	/// still throws, because GetAsInt does not accept it.
	/// </summary>
	public static int? GetAsIntDef(this TagNodeCompound tag,
	                               string               path,
	                               int?                 defaultValue = null)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsInt();
	}

	public static long GetAsLong(this TagNodeCompound tag,
	                             string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsLong();
	}

	/// <summary>
	/// Works like GetAsInt, but nothing is narrowed, since every accepted type fits in a long.
	/// Double and Float tags still throw.
	/// </summary>
	public static long GetAsLong(this TagNode tag)
	{
		return tag.GetTagType() switch
		       {
			       TagType.String => Convert.ToInt64(((TagNodeString)tag).Data, CultureInfo.InvariantCulture),
			       TagType.Byte => ((TagNodeByte)tag).Data,
			       TagType.Int => ((TagNodeInt)tag).Data,
			       TagType.Long => ((TagNodeLong)tag).Data,
			       TagType.Short => ((TagNodeShort)tag).Data,
			       _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as long."),
		       };
	}

	public static long? GetAsLongDef(this TagNodeCompound tag,
	                                 string               path,
	                                 long?                defaultValue = null)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsLong();
	}

	public static string GetAsString(this TagNodeCompound tag,
	                                 string               path)
	{
		var node = tag.GetTag(path);
		return node.GetAsString();
	}

	/// <summary>
	/// Numbers are formatted with the invariant culture, so 1.5 becomes "1.5" everywhere. A String
	/// tag's Data is returned as is and may be null, which is what lets the ?? in GetAsStringDef
	/// take effect.
	/// </summary>
	public static string GetAsString(this TagNode tag)
	{
		return tag.GetTagType() switch
		       {
			       TagType.String => ((TagNodeString)tag).Data,
			       TagType.Byte => ((TagNodeByte)tag).Data.ToString(CultureInfo.InvariantCulture),
			       TagType.Double => ((TagNodeDouble)tag).Data.ToString(CultureInfo.InvariantCulture),
			       TagType.Float => ((TagNodeFloat)tag).Data.ToString(CultureInfo.InvariantCulture),
			       TagType.Int => ((TagNodeInt)tag).Data.ToString(CultureInfo.InvariantCulture),
			       TagType.Long => ((TagNodeLong)tag).Data.ToString(CultureInfo.InvariantCulture),
			       TagType.Short => ((TagNodeShort)tag).Data.ToString(CultureInfo.InvariantCulture),
			       _ => throw new NotSupportedException($"Cannot read tag type {tag.GetType().Name} as string."),
		       };
	}

	/// <summary>
	/// Returns the default both when the path is missing and when the String tag found there holds
	/// null.
	/// </summary>
	public static string GetAsStringDef(this TagNodeCompound tag,
	                                    string               path,
	                                    string               defaultValue = null)
	{
		var node = tag.FindTag(path);
		if (node == null)
			return defaultValue;
		return node.GetAsString() ?? defaultValue;
	}

	/// <summary>
	/// This is the throwing lookup behind every non-Def path overload; FindTag does the walking.
	/// </summary>
	public static TagNode GetTag(this TagNodeCompound tag,
	                             string               path)
	{
		var node = tag.FindTag(path);
		if (node == null)
			throw new NodeNotFoundException(path);
		return node;
	}
}
