/*
 * Decides whether a parsed expression matches a biome by walking the expression tree recursively.
 * Names compare against the biome's namespace and name, logical operators combine the results of
 * their children, and tags go through the tag registry. When an associations table is supplied, a
 * tag matches if any registry tag for that name holds the biome's index. Without one, each tag's
 * own selector expression is evaluated against the biome instead.
 */
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Expressions;

public class BiomeExpressionEvaluator : IBiomeExpressionEvaluator
{
    private readonly ITagRegistry _biomeTagRegistry;
    private readonly ITagAssociations<int> _biomeTagAssociations;

    public BiomeExpressionEvaluator(ITagRegistry biomeTagRegistry, ITagAssociations<int> biomeTagAssociations)
    {
        _biomeTagRegistry = biomeTagRegistry;
        _biomeTagAssociations = biomeTagAssociations;
    }
    
    public bool Match(ParsedExpression expression, IBiome biome)
    {
        switch (expression)
        {
            case ParsedNameExpression nameExpression:
                return nameExpression.IsMatch(biome.NamespaceOnly, biome.NameOnly);
            case ParsedTagExpression tagExpression:
                return BiomeTagMatch(tagExpression, biome);
            // Property predicates are rejected here rather than evaluated, so callers must not
            // pass bracketed predicates for biomes.
            case ParsedPropsExpression:
                throw new InvalidOperationException();
            case ParsedLogicalAndOperation andExpression:
                // && and || short-circuit, so the right subtree is skipped once the left decides;
                // XOR always evaluates both sides.
                return Match(andExpression.Left, biome) && Match(andExpression.Right, biome);
            case ParsedLogicalOrOperation orExpression:
                return Match(orExpression.Left, biome) || Match(orExpression.Right, biome);
            case ParsedLogicalXorOperation xorExpression:
                return Match(xorExpression.Left, biome) ^ Match(xorExpression.Right, biome);
            case ParsedLogicalNegateOperation negateExpression:
                return !Match(negateExpression.Operand, biome);

            default:
                throw new InvalidOperationException("Unknown expression type " + expression.GetType().Name);
        }
    }
    
    private bool BiomeTagMatch(ParsedTagExpression expression, IBiome biome)
    {
        // An unresolved tag is looked up by name on each call; an unknown name yields null, which
        // GetValueOrDefault turns into false.
        if (expression.ResolvedTagName == null)
            return BiomeTagMatch(expression.Name, biome).GetValueOrDefault();
        
        return BiomeTagMatch(expression.ResolvedTagName, biome);
    }
    
    private bool BiomeTagMatch(TagName tagName, IBiome biome)
    {
        var tags = _biomeTagRegistry.GetTags(tagName);

        if (_biomeTagAssociations != null)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                // Any result other than No counts as a match, so the first tag holding the biome's
                // index ends the search.
                if (_biomeTagAssociations.HasItem(tag, biome.Index) != BlockMatchResult.No)
                    return true;
            }
            
            return false;
        }
        
        // Each tag's selector is matched recursively, which can reach further tag expressions.
        for (int i = 0; i < tags.Count; i++)
        {
            var tag = tags[i];
            if (Match(tag.SelectorExpression, biome))
                return true;
        }

        return false;
    }

    private bool? BiomeTagMatch(string tagName, IBiome biome)
    {
        var tag = _biomeTagRegistry.GetTagName(tagName);
        return tag == null 
            ? null 
            : BiomeTagMatch(tag, biome);
    }
}
