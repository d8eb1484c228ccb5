/*
 * Copy shares the same immutable string. ToString returns Data itself, which may be null.
 */
namespace Peltafen.Minecraft.Nbt;

public class TagNodeString : TagNode
{
	public TagNodeString(string data) => Data = data;

	public string Data { get; set; }

	public override TagNode Copy() => new TagNodeString(Data);

	public override TagType GetTagType() => TagType.String;

	public override string ToString() => Data;
}
