/*
 * Logical NOT node printed as "!(a)"; that text drives the base class's equality.
 */
namespace Peltafen.Core.Expressions;

public class ParsedLogicalNegateOperation : ParsedUnaryOperation
{
	public ParsedLogicalNegateOperation(ParsedExpression operand) : base(operand)
	{
	}

	public override string ToString()
	{
		return $"!({Operand})";
	}
}
