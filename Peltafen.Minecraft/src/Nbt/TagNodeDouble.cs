/*
 * Holds one double. Copy makes an independent node, and ToString uses the invariant culture, so
 * the decimal separator is a dot.
 */
using System.Globalization;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeDouble : TagNode
{
	public TagNodeDouble(double data) => Data = data;

	public double Data { get; set; }

	public override TagNode Copy() => new TagNodeDouble(Data);

	public override TagType GetTagType() => TagType.Double;

	public override string ToString() => Data.ToString(CultureInfo.InvariantCulture);
}
