/*
 * Converts a whole binary NBT buffer or stream into a tree of tag nodes by driving the parser
 * depth-first. Each compound or list is entered with BeginChildren and read with FetchNextSibling
 * until it returns false, which leaves the parser back on the parent's level. The parser is
 * disposed when reading ends.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Minecraft.Nbt.Serializers;

/// <summary>
/// Reads a whole binary NBT document into a tag tree.
/// </summary>
public static class NbtConvert
{
	public static RootTag Deserialize(ReadOnlyMemory<byte> input, BinaryNbtFormat format)
	{
		using var parser = new BinaryNbtMemoryParser(input, format);
		return Deserialize(parser);
	}

	public static RootTag Deserialize(Stream input, BinaryNbtFormat format)
	{
		using var parser = new NbtStreamParser();
		parser.Reset(input, format);
		return Deserialize(parser);
	}

	private static RootTag Deserialize(BinaryNbtMemoryParser parser)
	{
		// A fresh parser on empty input keeps the default type End, so empty input also fails
		// here.
		if (parser.Type != TagType.Compound)
			throw new InvalidDataException($"NBT root is {parser.Type}, not a compound");
		// The root name is taken before the children are read, because stepping in overwrites the
		// parser's name state.
		var name = parser.Name;
		return new RootTag(ReadChildren(parser), name);
	}

	private static Dictionary<string, TagNode> ReadChildren(BinaryNbtMemoryParser parser)
	{
		var nodes = new Dictionary<string, TagNode>();
		parser.BeginChildren();
		while (parser.FetchNextSibling())
			nodes[parser.Name] = ReadTag(parser);
		return nodes;
	}

	private static TagNode ReadTag(BinaryNbtMemoryParser parser)
	{
		switch (parser.Type)
		{
			case TagType.Byte: return new TagNodeByte(parser.GetSByte());
			case TagType.Short: return new TagNodeShort((short)parser.GetLong());
			case TagType.Int: return new TagNodeInt(parser.GetInt());
			case TagType.Long: return new TagNodeLong(parser.GetLong());
			case TagType.Float: return new TagNodeFloat(parser.GetFloat());
			case TagType.Double: return new TagNodeDouble(parser.GetDouble());
			case TagType.String: return new TagNodeString(parser.GetAsString());
			case TagType.ByteArray: return new TagNodeByteArray(parser.DataMemory.ToArray());
			case TagType.IntArray: return new IntArrayTag(ReadArray<int>(parser));
			case TagType.LongArray: return new TagNodeLongArray(ReadArray<long>(parser));
			case TagType.Compound: return new CompoundTag(ReadChildren(parser));
			case TagType.List:
			{
				// The item type is read before BeginChildren moves the parser onto the items; a
				// list's data starts with that byte.
				var itemType = (TagType)parser.DataMemory.Span[0];
				var items = new List<TagNode>(parser.ListItemCount);
				parser.BeginChildren();
				while (parser.FetchNextSibling())
					items.Add(ReadTag(parser));
				return new ListTag(itemType, items);
			}
			default:
				throw new InvalidDataException($"Unknown NBT tag type {parser.Type}");
		}
	}

	private static T[] ReadArray<T>(BinaryNbtMemoryParser parser)
		where T : struct
	{
		var array = MemoryMarshal.Cast<byte, T>(parser.DataMemory.Span).ToArray();
		// Bytes are reversed only when the file's byte order differs from the machine's:
		// big-endian data on a little-endian machine, or the reverse.
		if ((parser.Format == BinaryNbtFormat.Big) == BitConverter.IsLittleEndian)
		{
			if (array is int[] ints)
				BinaryPrimitives.ReverseEndianness(ints, ints);
			else if (array is long[] longs)
				BinaryPrimitives.ReverseEndianness(longs, longs);
		}
		return array;
	}
}
