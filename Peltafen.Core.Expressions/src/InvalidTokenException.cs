/*
 * Exception for an unexpected token, whose message quotes the tokenizer's current token text; that
 * text is empty at end of input.
 */
namespace Peltafen.Core.Expressions;

public class InvalidTokenException:Exception
{
    public InvalidTokenException(string message):base(message)
    {
    }

    public InvalidTokenException(ExpressionTokenizer tokenizer):this(GetMessageFromTokenizer(tokenizer))
    {
    }

    private static string GetMessageFromTokenizer(ExpressionTokenizer tokenizer)
    {
        return "Invalid token \""+tokenizer.TokenSpan.ToString()+"\"";
    }
}
