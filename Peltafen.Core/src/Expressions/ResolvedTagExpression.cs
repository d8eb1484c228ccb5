using Peltafen.Core.Tags;

namespace Peltafen.Core.Expressions
{
    /// <summary>
    /// Tag name expression with tags resolved to TagNames instances
    /// </summary>
    public class ResolvedTagExpression : ParsedTagExpression
    {
        public ResolvedTagExpression(string name, TagName resolvedTagName) : base(name)
        {
            ResolvedTagName = resolvedTagName;
        }

        /// <summary>
        /// Redeclares the base property under the same name; reads and writes go to the base
        /// storage.
        /// </summary>
        public new TagName ResolvedTagName
        {
            get { return base.ResolvedTagName; }
            set { base.ResolvedTagName = value; }
        }
    }
}
