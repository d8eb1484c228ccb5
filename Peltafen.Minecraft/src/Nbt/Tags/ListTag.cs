/*
 * List node that keeps its item type and offers its nodes as a read-only list; count, index and
 * enumeration all go straight to Nodes.
 */
using System.Collections;

namespace Peltafen.Minecraft.Nbt.Tags;

public class ListTag : TagNodeList, IReadOnlyList<TagNode>
{
	public ListTag(TagType itemType, List<TagNode> data)
		: base(itemType, data)
	{
	}

	public int Count => Nodes.Count;

	public TagNode this[int index] => Nodes[index];

	public IEnumerator<TagNode> GetEnumerator() => Nodes.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
