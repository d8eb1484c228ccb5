/*
 * Holds named child tags. Copy copies every child into a new dictionary, which uses the default
 * key comparer whatever the source used. ToString gives the dictionary's type name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeCompound : TagNode
{
	public TagNodeCompound(Dictionary<string, TagNode> nodes) => Nodes = nodes;

	public Dictionary<string, TagNode> Nodes { get; set; }

	public override TagNode Copy() => new TagNodeCompound(Nodes.ToDictionary(x => x.Key, x => x.Value.Copy()));

	public override TagType GetTagType() => TagType.Compound;

	public override string ToString() => Nodes.ToString();
}
