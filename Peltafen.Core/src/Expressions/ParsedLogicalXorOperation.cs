/*
 * Logical XOR node printed as "(a) ^ (b)"; that text drives the base class's equality.
 */
namespace Peltafen.Core.Expressions;

public class ParsedLogicalXorOperation : ParsedBinaryOperation
{
	public ParsedLogicalXorOperation(ParsedExpression left, ParsedExpression right) : base(left, right)
	{
	}

	public override string ToString()
	{
		return $"({Left}) ^ ({Right})";
	}
}
