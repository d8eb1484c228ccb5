/*
 * Holds one signed byte. Copy makes an independent node, and ToString formats the number with the
 * invariant culture.
 */
using System.Globalization;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeByte : TagNode
{
	public TagNodeByte(sbyte data) => Data = data;

	public sbyte Data { get; set; }

	public override TagNode Copy() => new TagNodeByte(Data);

	public override TagType GetTagType() => TagType.Byte;

	public override string ToString() => Data.ToString(CultureInfo.InvariantCulture);
}
