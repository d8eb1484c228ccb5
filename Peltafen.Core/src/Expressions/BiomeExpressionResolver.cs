/*
 * Fills in the resolved tag name on every tag node of a parsed expression by asking the tag
 * registry, so later evaluation need not look names up again; a name the registry does not know
 * leaves the node unresolved.
 */
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Expressions;

public class BiomeExpressionResolver
{
    private readonly ITagRegistry _tagRegistry;
    private readonly IBiomeRegistry _biomeRegistry;

    public BiomeExpressionResolver(ITagRegistry tagRegistry, IBiomeRegistry biomeRegistry)
    {
        _tagRegistry = tagRegistry;
        _biomeRegistry = biomeRegistry;
    }
    
    public void ResolveExpression(ParsedExpression expression)
    {
        foreach (var tagExpression in expression.GetNodesOfType<ParsedTagExpression>())
            tagExpression.ResolvedTagName = _tagRegistry.GetTagName(tagExpression.Name);
    }
}
