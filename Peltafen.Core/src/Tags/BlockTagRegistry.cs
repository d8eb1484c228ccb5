/*
 * Builds a tag registry for blocks. The base constructor orders the tags by dependency. Each tag's
 * selector expression is then resolved against the block registry in that order. A second pass
 * marks each tag as state dependent when its expression contains property predicates.
 */
using System.Collections.Generic;
using Peltafen.Core.Expressions;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Tags
{
    public class BlockTagRegistry : TagRegistry
    {
        public BlockTagRegistry(IReadOnlyCollection<TagDefinition> tagDefinitions, IBlockRegistry blockRegistry, string defaultNamespace) 
            : base(tagDefinitions, defaultNamespace)
        {
            var resolver = new BlockExpressionResolver(this, blockRegistry);

            var tags = GetTags();
            foreach (var tag in tags)
            {
                resolver.ResolveExpression(tag.SelectorExpression);
            }
            
            var inspector = new BlockExpressionInspector(this);
            foreach (var tag in tags)
            {
                ((Tag)tag).IsStateDependent = inspector.HasPropertyPredicates(tag.SelectorExpression);
            }
        }
    }
}
