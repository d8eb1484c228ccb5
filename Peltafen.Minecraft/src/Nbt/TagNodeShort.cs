/*
 * Holds one 16-bit integer. Copy makes an independent node, and ToString formats the value with
 * the invariant culture.
 */
using System.Globalization;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeShort : TagNode
{
	public TagNodeShort(short data) => Data = data;

	public short Data { get; set; }

	public override TagNode Copy() => new TagNodeShort(Data);

	public override TagType GetTagType() => TagType.Short;

	public override string ToString() => Data.ToString(CultureInfo.InvariantCulture);
}
