/*
 * Holds one 64-bit integer. Copy makes an independent node, and ToString formats the value with
 * the invariant culture.
 */
using System.Globalization;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeLong : TagNode
{
	public TagNodeLong(long data) => Data = data;

	public long Data { get; set; }

	public override TagNode Copy() => new TagNodeLong(Data);

	public override TagType GetTagType() => TagType.Long;

	public override string ToString() => Data.ToString(CultureInfo.InvariantCulture);
}
