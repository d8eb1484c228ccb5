/*
 * Holds one float. Copy makes an independent node, and ToString uses the invariant culture, so
 * 0.5f prints as "0.5".
 */
using System.Globalization;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeFloat : TagNode
{
	public TagNodeFloat(float data) => Data = data;

	public float Data { get; set; }

	public override TagNode Copy() => new TagNodeFloat(Data);

	public override TagType GetTagType() => TagType.Float;

	public override string ToString() => Data.ToString(CultureInfo.InvariantCulture);
}
