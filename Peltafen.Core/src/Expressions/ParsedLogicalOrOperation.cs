/*
 * Logical OR node printed as "(a) || (b)"; that text drives the base class's equality.
 */
namespace Peltafen.Core.Expressions;

public class ParsedLogicalOrOperation : ParsedBinaryOperation
{
	public ParsedLogicalOrOperation(ParsedExpression left, ParsedExpression right) : base(left, right)
	{
	}

	public override string ToString()
	{
		return $"({Left}) || ({Right})";
	}
}
