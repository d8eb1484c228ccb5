/*
 * A tag with no data that only reports its type; Copy returns a fresh instance.
 */
namespace Peltafen.Minecraft.Nbt;

public class TagNodeEnd : TagNode
{
	public override TagNode Copy() => new TagNodeEnd();

	public override TagType GetTagType() => TagType.End;
}
