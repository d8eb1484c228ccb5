/*
 * Compound node over a name-to-node map; the indexer looks a name up directly, and Find resolves a
 * path.
 */
namespace Peltafen.Minecraft.Nbt.Tags;

public class CompoundTag : TagNodeCompound
{
	public CompoundTag(Dictionary<string, TagNode> nodes)
		: base(nodes)
	{
	}

	public TagNode this[string name] => Nodes[name];

	public TagNode Find(string path) => this.FindTag(path);

	public T Find<T>(string path)
		where T : TagNode
		=> this.FindTag<T>(path);
}
