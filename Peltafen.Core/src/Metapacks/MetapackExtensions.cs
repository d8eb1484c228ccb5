/*
 * Flattens a metapack's tag collections into one map from each tag name to the comma-joined
 * targets that list it, in collection order; e.g. targets a and b both naming tag x give x →
 * "a,b".
 */
using Peltafen.Core.Model.Metapacks;

namespace Peltafen.Core.Metapacks;

public static class MetapackExtensions
{
    public static Dictionary<string, string> GetAllTags(this IMetapack metapack)
    {
        var dict = new Dictionary<string, string>();
        foreach (var tagCollection in metapack.TagCollections)
        {
            foreach (var tag in tagCollection.Tags)
            {
                foreach (var targetTag in tag.Tags)
                {
                    if (dict.TryGetValue(targetTag, out var current))
                        dict[targetTag] = current + "," + tag.Target;
                    else
                        dict.Add(targetTag, tag.Target);
                }
            }
        }

        return dict;
    }
}
