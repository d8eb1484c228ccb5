/*
 * Base of every tag: subclasses supply a deep Copy and the TagType that converters switch on
 * before casting.
 */
namespace Peltafen.Minecraft.Nbt;

public abstract class TagNode
{
	public abstract TagNode Copy();

	public abstract TagType GetTagType();
}
