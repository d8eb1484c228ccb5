/*
 * Holds one 32-bit int. Copy makes an independent node, and ToString formats the value with the
 * invariant culture.
 */
using System.Globalization;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeInt : TagNode
{
	public TagNodeInt(int data) => Data = data;

	public int Data { get; set; }

	public override TagNode Copy() => new TagNodeInt(Data);

	public override TagType GetTagType() => TagType.Int;

	public override string ToString() => Data.ToString(CultureInfo.InvariantCulture);
}
