/*
 * Prepares a parsed block expression for evaluation by resolving, in place, every tag node to a
 * registry tag name and every property predicate to block property keys. Property names go through
 * GetOrAddBlockProperty, so unknown names are registered rather than dropped, while values stay as
 * text.
 */
using System.Collections.Immutable;
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Core.Expressions;

public class BlockExpressionResolver
{
    private readonly ITagRegistry _tagRegistry;
    private readonly IBlockRegistry _blockRegistry;

    public BlockExpressionResolver(ITagRegistry tagRegistry, IBlockRegistry blockRegistry)
    {
        _tagRegistry = tagRegistry;
        _blockRegistry = blockRegistry;
    }
    
    public void ResolveExpression(ParsedExpression expression)
    {
        foreach (var tagExpression in expression.GetNodesOfType<ParsedTagExpression>())
            tagExpression.ResolvedTagName = _tagRegistry.GetTagName(tagExpression.Name);
        
        foreach (var propsExpression in expression.GetNodesOfType<ParsedPropsExpression>())
            propsExpression.ResolvedProperties = ResolveProperties(propsExpression.Properties);
    }

    /// <summary>
    /// Keeps the pattern order and pairs each property object with its original text value, e.g.
    /// facing=north becomes the property for facing with value north.
    /// </summary>
    private IReadOnlyList<KeyValuePair<BlockProperty, string>> ResolveProperties(IReadOnlyList<KeyValuePair<string, string>> props)
    {
        return props
            .Select(x => new KeyValuePair<BlockProperty, string>(_blockRegistry.GetOrAddBlockProperty(x.Key), x.Value))
            .ToList();
    }
}
