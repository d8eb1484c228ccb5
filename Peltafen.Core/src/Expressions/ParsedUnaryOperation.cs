/*
 * Base for one-operand nodes; Operand can be replaced after construction.
 */
namespace Peltafen.Core.Expressions;

public abstract class ParsedUnaryOperation : ParsedExpression
{
	protected ParsedUnaryOperation(ParsedExpression operand)
	{
		Operand = operand;
	}

	public ParsedExpression Operand { get; set; }
}
