namespace Peltafen.Minecraft.Nbt.Parsers;

/// <summary>
/// Walks binary NBT held in memory tag by tag: <see cref="FetchNextSibling"/> moves to the next tag of the current
/// compound or list (skipping the children of the previous one) and returns false at its end, back on the parent's
/// level; <see cref="BeginChildren"/> steps into the current compound or list (into the root one right after a reset).
/// </summary>
public interface IBufferedBinaryNbtParser
{
	/// <summary>
	/// Type, Name and the data members describe the current tag. List items have an empty name.
	/// </summary>
	TagType Type { get; }
	string Name { get; }
	ReadOnlyMemory<byte> NameMemory { get; }
	int NameLength { get; }
	int ListItemCount { get; }
	int ArrayLength { get; }
	/// <summary>
	/// DataPosition and DataLength are offsets into the input and exclude the length prefixes of
	/// strings and arrays.
	/// </summary>
	int DataPosition { get; }
	int DataLength { get; }
	ReadOnlyMemory<byte> DataMemory { get; }
	/// <summary>
	/// InputPosition is where the parser will read next.
	/// </summary>
	int InputPosition { get; }

	void BeginChildren();
	bool FetchNextSibling();
	bool NameEquals(ReadOnlySpan<byte> name);
	void GetData(Span<byte> destination);
	sbyte GetSByte();
	int GetInt();
	long GetLong();
	float GetFloat();
	double GetDouble();
	string GetAsString();
}
