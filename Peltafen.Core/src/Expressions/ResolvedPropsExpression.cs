/*
 * Carries a property expression's raw key/value pairs together with the same properties already
 * resolved to BlockProperty keys, and exposes the resolved list.
 */
using System.Collections.Generic;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Core.Expressions
{
    /// <summary>
    /// Property expression with properties resolved to BlockProperty instances
    /// </summary>
    public class ResolvedPropsExpression : ParsedPropsExpression
    {
        public ResolvedPropsExpression(IReadOnlyList<KeyValuePair<string, string>> properties, IReadOnlyList<KeyValuePair<BlockProperty, string>> resolvedProperties) : base(properties)
        {
            // The base constructor handles the raw pairs first; the resolved pairs are then stored
            // in the base member.
            base.ResolvedProperties = resolvedProperties;
        }

        /// <summary>
        /// Reads straight through to the base member, so both views return the same list.
        /// </summary>
        public new IReadOnlyList<KeyValuePair<BlockProperty, string>> ResolvedProperties => base.ResolvedProperties;
    }
}
