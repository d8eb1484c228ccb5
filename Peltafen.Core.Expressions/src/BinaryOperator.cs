/*
 * Three binary operators; their implicit values are And 0, Xor 1, Or 2.
 */
namespace Peltafen.Core.Expressions;

public enum BinaryOperator
{
    And,
    Xor,
    Or
}
