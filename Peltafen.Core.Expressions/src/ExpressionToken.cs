namespace Peltafen.Core.Expressions;

/// <summary>
/// Token kinds from ExpressionTokenizer. None is what remains once the end of input is reached.
/// </summary>
public enum ExpressionToken
{
    None,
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
