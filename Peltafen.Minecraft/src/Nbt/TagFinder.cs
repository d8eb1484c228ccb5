/*
 * Walks a compound tree by path and returns null, instead of throwing, when a step is missing.
 */
namespace Peltafen.Minecraft.Nbt;

public static class TagFinder
{
	public static T FindTag<T>(this TagNodeCompound tag,
	                           string               path)
		where T : TagNode
	{
		// Also yields null when the tag exists but is of another type.
		if (tag.FindTag(path) is T typedTag)
			return typedTag;
		return null;
	}

	public static TagNode FindTag(this TagNodeCompound tag,
	                              string               path)
	{
		var separators = new[] { '\\', '/' };
		// Both slashes separate segments, so "a/b\c" visits a, b and c in turn. A leading slash
		// yields an empty first name.
		var parts      = path.Split(separators);
		for (int i = 0; i < parts.Length; i++)
		{
			if (tag.Nodes.TryGetValue(parts[i], out var newTag))
			{
				if (i < parts.Length - 1)
				{
					if (newTag is not TagNodeCompound newTagCompound)
						return null;
					tag = newTagCompound;
				}
				else
				{
					return newTag;
				}
			}
			else
			{
				return null;
			}
		}

		return null;
	}
}
