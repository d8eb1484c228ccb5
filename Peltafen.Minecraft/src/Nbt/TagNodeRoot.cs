/*
 * A compound that also carries a name. It inherits Copy, which returns a plain TagNodeCompound
 * without the name.
 */
using System.Collections.Generic;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeRoot : TagNodeCompound
{
	public TagNodeRoot(Dictionary<string, TagNode> nodes, string name)
		: base(nodes)

		=> Name = name;

	public string Name { get; set; }
}
