/*
 * Walks binary NBT in place without building a tree: each call moves a cursor over the buffer and
 * keeps only the offsets of the current tag's name and payload. A stack of frames records each
 * compound or list entered with BeginChildren. A compound frame means the children are named tags
 * ending in an End byte, and a list frame means the items are counted down from the header.
 * FetchNextSibling skips whatever payload the caller left unread, so children can be ignored
 * without walking them by hand.
 */
using System.Buffers.Binary;
using System.Text;
using Peltafen.Minecraft.Nbt.Extensions;

namespace Peltafen.Minecraft.Nbt.Parsers;

/// <summary>
/// Binary NBT parser over a memory buffer (see <see cref="IBufferedBinaryNbtParser"/>); it reads the root tag's header on reset.
/// </summary>
public class BinaryNbtMemoryParser : IBufferedBinaryNbtParser, IDisposable
{
	/// <summary>
	/// One open compound or list. Compound frames stay at their default, and list frames carry the
	/// item type and how many items are still to come.
	/// </summary>
	private struct Frame
	{
		public bool IsList;
		public TagType ItemType;
		public int Remaining;
	}

	private ReadOnlyMemory<byte> _input;
	private Frame[] _frames = new Frame[16];
	private int _depth;
	/// <summary>
	/// True while a tag is positioned but its payload has not yet been skipped; FetchNextSibling
	/// uses it to decide whether to jump over that payload first.
	/// </summary>
	private bool _hasCurrent;
	private int _nameStart;
	private int _dataStart;

	public BinaryNbtMemoryParser()
	{
	}

	public BinaryNbtMemoryParser(ReadOnlyMemory<byte> input, BinaryNbtFormat format) => Reset(input, format);

	public BinaryNbtFormat Format { get; private set; }
	public TagType Type { get; private set; }
	public int NameLength { get; private set; }
	public int InputPosition { get; private set; }
	public ReadOnlyMemory<byte> NameMemory => _input.Slice(_nameStart, NameLength);
	public string Name => Encoding.UTF8.GetString(NameMemory.Span);
	/// <summary>
	/// A list payload starts with one item-type byte, followed by a four-byte item count.
	/// </summary>
	public int ListItemCount => Type == TagType.List ? ReadInt32(_dataStart + 1) : 0;

	public int ArrayLength => Type switch
	                          {
		                          TagType.ByteArray or TagType.IntArray or TagType.LongArray => ReadInt32(_dataStart),
		                          TagType.List => ListItemCount,
		                          _ => 0
	                          };

	public int DataPosition => Type switch
	                           {
		                           TagType.String => _dataStart + 2,
		                           TagType.ByteArray or TagType.IntArray or TagType.LongArray => _dataStart + 4,
		                           _ => _dataStart
	                           };

	/// <summary>
	/// For scalars, lists and compounds the length is the whole payload up to the next tag. So a
	/// list's data begins with its item-type byte, and a compound's data ends with its End byte.
	/// </summary>
	public int DataLength => Type switch
	                         {
		                         TagType.String => (ushort)ReadInt16(_dataStart),
		                         TagType.ByteArray => ArrayLength,
		                         TagType.IntArray => ArrayLength * 4,
		                         TagType.LongArray => ArrayLength * 8,
		                         _ => Skip(Type, _dataStart) - _dataStart
	                         };

	public ReadOnlyMemory<byte> DataMemory => _input.Slice(DataPosition, DataLength);

	public void Reset(ReadOnlyMemory<byte> input, BinaryNbtFormat format)
	{
		if (format == BinaryNbtFormat.NetworkLittleEndian)
			throw new NotSupportedException("Network NBT is not supported");
		_input = input;
		Format = format;
		_depth = 0;
		_hasCurrent = false;
		InputPosition = 0;
		// Empty input leaves no current tag, so BeginChildren will throw.
		if (input.IsEmpty)
			return;
		Type = (TagType)input.Span[0];
		InputPosition = 1;
		if (Type != TagType.End)
			ReadName();
		_dataStart = InputPosition;
		_hasCurrent = Type != TagType.End;
	}

	public void Close()
	{
		_input = default;
		_depth = 0;
		_hasCurrent = false;
	}

	public void Dispose() => Close();

	public void BeginChildren()
	{
		if (!_hasCurrent || Type is not (TagType.Compound or TagType.List))
			throw new InvalidOperationException($"Tag {Type} has no children");
		if (_depth == _frames.Length)
			Array.Resize(ref _frames, _depth * 2);
		_frames[_depth++] = Type == TagType.List
			? new Frame { IsList = true, ItemType = (TagType)_input.Span[_dataStart], Remaining = ListItemCount }
			: new Frame();
		// List items follow the five-byte header, while a compound's first child type byte sits
		// right at the payload start.
		InputPosition = Type == TagType.List ? _dataStart + 5 : _dataStart;
		// Cleared so that the first FetchNextSibling does not skip the tag just entered.
		_hasCurrent = false;
	}

	public bool FetchNextSibling()
	{
		if (_hasCurrent)
		{
			InputPosition = Skip(Type, _dataStart);
			_hasCurrent = false;
		}

		if (_depth == 0)
			return false;

		ref var frame = ref _frames[_depth - 1];
		if (frame.IsList)
		{
			// The list is used up: the frame is popped, and the cursor already sits after the last
			// item, which is the end of the list payload, so the parent continues from there.
			if (frame.Remaining <= 0)
			{
				_depth--;
				return false;
			}

			frame.Remaining--;
			Type = frame.ItemType;
			_nameStart = InputPosition;
			// List items have no type byte or name, so the name is empty.
			NameLength = 0;
		}
		else
		{
			Type = (TagType)_input.Span[InputPosition++];
			// An End byte closes the compound, and the cursor is already past it, at the parent's
			// next tag.
			if (Type == TagType.End)
			{
				_depth--;
				return false;
			}

			ReadName();
		}

		_dataStart = InputPosition;
		_hasCurrent = true;
		return true;
	}

	public bool NameEquals(ReadOnlySpan<byte> name) => NameMemory.Span.SequenceEqual(name);

	public void GetData(Span<byte> destination) => DataMemory.Span.CopyTo(destination);

	public sbyte GetSByte() => (sbyte)GetLong();

	public int GetInt() => (int)GetLong();

	public long GetLong() => DataMemory.Span.GetAsLong(Type, Format);

	public float GetFloat() => (float)GetDouble();

	public double GetDouble() => DataMemory.Span.GetAsDouble(Type, Format);

	public string GetAsString() => DataMemory.Span.GetAsString(Type, Format);

	private void ReadName()
	{
		NameLength = (ushort)ReadInt16(InputPosition);
		_nameStart = InputPosition + 2;
		InputPosition = _nameStart + NameLength;
	}

	private short ReadInt16(int position)
		=> Format == BinaryNbtFormat.Big
			? BinaryPrimitives.ReadInt16BigEndian(_input.Span[position..])
			: BinaryPrimitives.ReadInt16LittleEndian(_input.Span[position..]);

	private int ReadInt32(int position)
		=> Format == BinaryNbtFormat.Big
			? BinaryPrimitives.ReadInt32BigEndian(_input.Span[position..])
			: BinaryPrimitives.ReadInt32LittleEndian(_input.Span[position..]);

	/// <summary>Returns the position after the payload of a tag of the given type starting at the position.</summary>
	private int Skip(TagType type, int position)
	{
		switch (type)
		{
			case TagType.End: return position;
			case TagType.Byte: return position + 1;
			case TagType.Short: return position + 2;
			case TagType.Int or TagType.Float: return position + 4;
			case TagType.Long or TagType.Double: return position + 8;
			// Example: an int array of 3 items at position 100 ends at 100 + 4 + 12 = 116.
			case TagType.ByteArray: return position + 4 + ReadInt32(position);
			case TagType.IntArray: return position + 4 + ReadInt32(position) * 4;
			case TagType.LongArray: return position + 4 + ReadInt32(position) * 8;
			case TagType.String: return position + 2 + (ushort)ReadInt16(position);
			case TagType.List:
			{
				var itemType = (TagType)_input.Span[position];
				var count = ReadInt32(position + 1);
				position += 5;
				for (var i = 0; i < count; i++)
					position = Skip(itemType, position);
				return position;
			}
			case TagType.Compound:
				while (true)
				{
					var childType = (TagType)_input.Span[position++];
					if (childType == TagType.End)
						return position;
					// Skips the child's two-byte name length and its name, then its payload.
					position = Skip(childType, position + 2 + (ushort)ReadInt16(position));
				}
			default:
				// Any type byte outside 0 to 12 fails here.
				throw new InvalidDataException($"Unknown NBT tag type {(int)type}");
		}
	}
}
