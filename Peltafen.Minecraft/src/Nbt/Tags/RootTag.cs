/*
 * Root compound that also keeps the name from the root tag's header.
 */
namespace Peltafen.Minecraft.Nbt.Tags;

public class RootTag : CompoundTag
{
	public RootTag(Dictionary<string, TagNode> nodes, string name)
		: base(nodes)
		=> Name = name;

	public string Name { get; set; }
}
