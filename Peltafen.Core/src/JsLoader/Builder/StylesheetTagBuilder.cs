/*
 * Edits the comma-separated tag list and the selector of one stylesheet tag entry. Tag merges new
 * entries into the existing ones and lets a "-name" entry cancel an earlier "name". The shortcut
 * methods pass fixed sets of add and remove entries through it.
 */
using System.Diagnostics.CodeAnalysis;
using DynamicModel.Idm;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.Project.JsLoader.Builder;

[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicMethods)]
public class StylesheetTagBuilder
{
    public StylesheetTagBuilder(IFactory factory, StylesheetBuilder stylesheetBuilder, IStylesheetTag tag)
    {
        StylesheetTag = tag;
        StylesheetBuilder = stylesheetBuilder;
        Factory = factory;
    }

    protected IFactory Factory { get; }
    protected IStylesheetTag StylesheetTag { get; }
    protected StylesheetBuilder StylesheetBuilder { get; }

    public StylesheetTagBuilder Tag(string tags)
    {
        // no existing tags, take the new ones as they are
        if (string.IsNullOrWhiteSpace(StylesheetTag.Tags))
        {
            StylesheetTag.Tags = tags;
            return this;
        }

        // union the two together
        var set = StylesheetTag.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var newSet = tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        set.AddRange(newSet);
        // Reversing, then Distinct, then reversing again keeps the last occurrence of each entry.
        // For example, [x, y, x] becomes [y, x], so a newer entry takes the later position.
        set = Enumerable.Reverse(set).Distinct().Reverse().ToList();

        // remove duplicate remove tags that reside before their removal. traverse backwards to make it easy to alter the underlying collection
        for (int i = set.Count - 1; i >= 1; i--)
        {
            if (set[i].StartsWith('-'))
            {
                var removeTarget = set[i].Substring(1);

                // Only entries before the "-" entry are removed, and the "-" entry itself stays in
                // the result. For example, existing "#a,#b" plus new "-#a, #c" gives [#a, #b, -#a,
                // #c], which becomes "#b,-#a,#c".
                for (int j = i - 1; j >= 0; j--)
                {
                    if (set[j] == removeTarget)
                    {
                        set.RemoveAt(j);
                    }
                }
            }
        }

        StylesheetTag.Tags = string.Join(',', set);

        return this;
    }

    public StylesheetTagBuilder IsFor(string target)
    {
        // This replaces any earlier selector instead of merging with it. Only the outer ends are
        // trimmed.
        StylesheetTag.Selector = target.Trim();
        return this;
    }
    public StylesheetTagBuilder IsFor(string[] targets) => IsFor(string.Join(',', targets));
    /// <summary>
    /// This copies each builder's current Tags string once, so tags added to those builders later
    /// are not reflected here.
    /// </summary>
    public StylesheetTagBuilder IsForTags(StylesheetTagBuilder[] tags) => IsFor(string.Join(',', tags.Select(t => t.StylesheetTag.Tags)));

    public StylesheetTagBuilder Nonblocking() => Tag($"#nonblocking, -#blocking, -#fluid");
    /// <summary>
    /// For example, on an entry with "#nonblocking", Blocking yields
    /// "-#nonblocking,#blocking,-#fluid".
    /// </summary>
    public StylesheetTagBuilder Blocking() => Tag($"-#nonblocking, #blocking, -#fluid");
    public StylesheetTagBuilder Fluid() => Tag($"-#nonblocking, -#blocking, #fluid");
    public StylesheetTagBuilder Water() => Tag($"-#nonblocking, -#blocking, #water");

    public StylesheetTagBuilder Artificial() => Tag($"-#natural, #artificial");
    public StylesheetTagBuilder Natural() => Tag($"#natural, -#artificial");
    public StylesheetTagBuilder Air() => Tag($"-#natural, -#artificial, -#blocking, -#nonblocking, #air");
}
