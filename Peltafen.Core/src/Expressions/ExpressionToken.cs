/*
 * Lists the token kinds used in expressions, with None as the zero value.
 */
namespace Peltafen.Core.Expressions;

public enum ExpressionToken
{
    None = 0,
    OpeningBracket,
    ClosingBracket,
    OpeningParenthesis,
    ClosingParenthesis,
    Exclamation,
    Comma,
    Caret,
    Text,
    Colon,
    EqualsSign
}
