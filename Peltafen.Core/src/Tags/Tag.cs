/*
 * Holds a tag's name and its selector text; the selector is parsed once at construction with the
 * given default namespace, and ToString renders the tag as name=selector.
 */
using Peltafen.Core.Expressions;

namespace Peltafen.Core.Tags;

public class Tag : ITag
{
    public Tag(TagName name, string selector, string defaultNamespace)
    {
        Name = name;
        Selector = selector;
        SelectorExpression = ExpressionParser.Parse(selector.AsMemory(), defaultNamespace);
    }

    public bool IsStateDependent { get; set; }

    public TagName Name { get; }

    public string Selector { get; }
    public ParsedExpression SelectorExpression { get; }

    public override string ToString()
    {
        return Name.Name + "=" + Selector;
    }
}
