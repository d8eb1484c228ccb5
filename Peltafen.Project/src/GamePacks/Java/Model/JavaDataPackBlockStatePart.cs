/*
 * Pairs a parsed When expression with the list of variants in Apply for one multipart entry.
 */
using Peltafen.Core.Expressions;
using Peltafen.Core.Serialization;

#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackBlockStatePart
{
    public List<JavaDataPackBlockStateVariant> Apply { get; set; }
    public ParsedExpression When { get; set; }
}
