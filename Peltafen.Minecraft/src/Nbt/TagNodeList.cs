/*
 * Holds ordered child tags plus a declared element type that nothing here checks against the
 * children. Copy deep-copies each child and keeps ItemType.
 */
using System.Collections.Generic;
using System.Linq;

namespace Peltafen.Minecraft.Nbt;

public class TagNodeList : TagNode
{
	public TagNodeList(TagType itemType, List<TagNode> data)
	{
		ItemType = itemType;
		Nodes    = data;
	}

	public TagType ItemType { get; set; }

	public List<TagNode> Nodes { get; set; }

	public override TagNode Copy() => new TagNodeList(ItemType, Nodes.Select(i => i.Copy()).ToList());

	public override TagType GetTagType() => TagType.List;

	public override string ToString() => Nodes.ToString();
}
