/*
 * Evaluates a parsed expression against one concrete block state and returns a plain bool. Names
 * test the state's block, resolved tags are looked up in the block state tag associations by state
 * index, and property predicates compare against the state's property values. Logical operators
 * combine results with short-circuiting AND and OR. The True and False constants are also
 * accepted, such as those left in expressions reduced by the block solver.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Core.Expressions;

public class BlockStateExpressionEvaluator : IBlockStateExpressionEvaluator
{
    private readonly IBlockRegistry _blockRegistry;
    private readonly BlockStateTagNameAssociations _blockStateTagNameAssociations;

    public BlockStateExpressionEvaluator(IBlockRegistry blockRegistry, BlockStateTagNameAssociations blockStateTagNameAssociations)
    {
        _blockRegistry = blockRegistry;
        _blockStateTagNameAssociations = blockStateTagNameAssociations;
    }

    public bool Match(ParsedExpression expression, IBlockState blockState)
    {
        return InternalMatch(expression, blockState);
    }

    public bool InternalMatch(ParsedExpression expression, IBlockState blockState)
    {
        switch (expression)
        {
            case ParsedNameExpression nameExpression:
                return nameExpression.IsMatch(blockState.Block.NamespaceOnly, blockState.Block.NameOnly);
            case ParsedTagExpression tagExpression:
                // An unresolved tag never matches; the associations object is needed only once a
                // resolved tag is actually reached, so tag-free expressions work without it.
                if (tagExpression.ResolvedTagName == null)
                    return false;
                return (_blockStateTagNameAssociations ?? throw new InvalidOperationException("This BlockStateExpressionEvaluator instance does not support tags")).TagNameHasBlockState(tagExpression.ResolvedTagName, blockState.Index);
            case ParsedPropsExpression propsExpression:
                return PropertiesMatch(propsExpression, blockState.Properties);
            case ParsedLogicalAndOperation andExpression:
                return InternalMatch(andExpression.Left, blockState) && InternalMatch(andExpression.Right, blockState);
            case ParsedLogicalOrOperation orExpression:
                return InternalMatch(orExpression.Left, blockState) || InternalMatch(orExpression.Right, blockState);
            case ParsedLogicalXorOperation xorExpression:
                return InternalMatch(xorExpression.Left, blockState) ^ InternalMatch(xorExpression.Right, blockState);
            case ParsedLogicalNegateOperation negateExpression:
                return !InternalMatch(negateExpression.Operand, blockState);

            default:
                // True and False are not among the node types above, so they are checked here
                // before the expression is rejected.
                if (expression == ParsedExpression.True)
                    return true;
                if (expression == ParsedExpression.False)
                    return false;
                throw new InvalidOperationException("Unknown expression type " + expression.GetType().Name);
        }
    }

    private bool PropertiesMatch(ParsedPropsExpression expression, IReadOnlyDictionary<BlockProperty, BlockPropertyValue> properties)
    {
        // A state with no properties never matches a property predicate, not even an empty one
        // like [].
        if (properties.Count == 0)
            return false;
        
        // Unresolved predicates are matched by property name, resolved ones by the property
        // objects the resolver stored.
        if (expression.ResolvedProperties == null)
            return PropertiesMatch(expression.Properties, properties);

        return PropertiesMatch(expression.ResolvedProperties, properties);
    }

    private bool PropertiesMatch(IReadOnlyList<KeyValuePair<string, string>> pattern, IReadOnlyDictionary<BlockProperty, BlockPropertyValue> properties)
    {
        for (int i = 0; i < pattern.Count; i++)
        {
            var (k, v) = pattern[i];
            
            var propertyKey = _blockRegistry.FindBlockProperty(k);
            // A name the registry has never seen cannot be a property of this state, so the
            // predicate fails.
            if (propertyKey == null)
                return false;
            
            if (!properties.TryGetValue(propertyKey, out var actualValue))
                return false;
            
            // Every pair must match; e.g. [facing=north] passes for a state with facing=north, and
            // fails for facing=south or a state without facing. Values compare ordinally and
            // case-sensitively.
            if (actualValue.Name != v)
                return false;
        }

        return true;
    }
    
    private bool PropertiesMatch(IReadOnlyList<KeyValuePair<BlockProperty, string>> pattern, IReadOnlyDictionary<BlockProperty, BlockPropertyValue> properties)
    {
        for (int i = 0; i < pattern.Count; i++)
        {
            var (k, v) = pattern[i];
            
            if (!properties.TryGetValue(k, out var actualValue))
                return false;
            
            if (actualValue.Name != v)
                return false;
        }

        return true;
    }
}
