/*
 * Turns an expression string into a tree of ParsedExpression nodes by recursive descent over one
 * shared ExpressionTokenizer. Operands are names, '#' tags, bracketed property lists,
 * parenthesized groups or '!' negations. Operands are joined by ',' (Or), '^' (Xor) or plain
 * adjacency (And). Each method expects the tokenizer to be on its first token and leaves it on the
 * token after what it consumed.
 */
namespace Peltafen.Core.Expressions;

public static class ExpressionParser
{
    public static ParsedExpression Parse(ReadOnlyMemory<char> expression, string defaultNamespace)
    {
        var tokenizer=new ExpressionTokenizer(expression);
        // The tokenizer starts before the first character, so one GetNext is needed to load a
        // token. Empty or whitespace-only input throws here, with empty token text.
        if(!tokenizer.GetNext())
        {
            throw new InvalidTokenException(tokenizer);
        }
        return ParseRoot(tokenizer, defaultNamespace);
    }

    private static ParsedBinaryOperation CreateParsedBinaryOperation(BinaryOperator op, ParsedExpression left, ParsedExpression right)
    {
        return op switch
        {
            BinaryOperator.And=>new ParsedLogicalAndOperation(left, right),
            BinaryOperator.Xor=>new ParsedLogicalXorOperation(left, right),
            BinaryOperator.Or=>new ParsedLogicalOrOperation(left, right),
            _=>throw new ArgumentOutOfRangeException(nameof(op))
        };
    }

    /// <summary>
    /// A token that can start an operand means an implicit And and is left unconsumed, because it
    /// belongs to the next operand. ',' and '^' are consumed unless peek is set. Any other token,
    /// such as ']', throws ArgumentOutOfRangeException.
    /// </summary>
    private static BinaryOperator ParseBinaryOperator(ExpressionTokenizer tokenizer, bool peek=false)
    {
        switch (tokenizer.Token)
        {
            case ExpressionToken.OpeningBracket:
            case ExpressionToken.OpeningParenthesis:
            case ExpressionToken.Exclamation:
            case ExpressionToken.Text:
                return BinaryOperator.And;
            case ExpressionToken.Comma:
                if (!peek)
                {
                    tokenizer.GetNext();
                }
                return BinaryOperator.Or;
            case ExpressionToken.Caret:
                if (!peek)
                {
                    tokenizer.GetNext();
                }
                return BinaryOperator.Xor;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Folds operands until end of input or a ')', and inParentheses decides which of the two may
    /// end it. parentOperator is set only for the nested call that builds a tighter right side.
    /// That call returns once the next operator compares greater, leaving the operator for the
    /// caller.
    /// </summary>
    private static ParsedExpression ParseExpression(ExpressionTokenizer tokenizer, string defaultNamespace, bool inParentheses=false, BinaryOperator? parentOperator=null)
    {
        ParsedExpression parsedExpression=ParseOperand(tokenizer, defaultNamespace);
        // Once this is set, parsedExpression is always a ParsedBinaryOperation, which keeps the
        // casts below valid.
        BinaryOperator? binaryOperator=null;
        while (true)
        {
            if(tokenizer.Eof)
            {
                if (inParentheses)
                {
                    throw new InvalidTokenException(tokenizer);
                }
                return parsedExpression;
            }
            // The ')' is left unconsumed for ParseParenthetical to check.
            if (tokenizer.Token==ExpressionToken.ClosingParenthesis)
            {
                if (inParentheses)
                {
                    return parsedExpression;
                }
                throw new InvalidTokenException(tokenizer);
            }
            if (parentOperator.HasValue)
            {
                var nextOperator=ParseBinaryOperator(tokenizer, true);
                if (nextOperator > parentOperator)
                {
                    return parsedExpression;
                }
            }
            var op =ParseBinaryOperator(tokenizer);
            // An operator that compares lower than the last folded one steals the current right
            // operand. X∘R becomes X∘(R op S), and S is parsed by the nested call. binaryOperator
            // is not updated, so later lower operators nest into the same Right.
            if (binaryOperator.HasValue && op < binaryOperator.Value)
            {
                var right=((ParsedBinaryOperation)parsedExpression).Right;
                var subExpression=ParseExpression(tokenizer, defaultNamespace, inParentheses, op);
                var operation=CreateParsedBinaryOperation(op, right, subExpression);
                ((ParsedBinaryOperation)parsedExpression).Right=operation;
            }
            else
            {
                // Otherwise the fold goes left, so "a b c" becomes And(And(a, b), c).
                var operand=ParseOperand(tokenizer, defaultNamespace);
                parsedExpression=CreateParsedBinaryOperation(op, parsedExpression, operand);
                binaryOperator=op;
            }
        }
    }

    /// <summary>
    /// '!' negates only the single operand after it, so "!a b" is And(!a, b). Any other token
    /// throws, so "()" fails here on the ')'.
    /// </summary>
    private static ParsedExpression ParseOperand(ExpressionTokenizer tokenizer, string defaultNamespace)
    {
        switch (tokenizer.Token)
        {
            case ExpressionToken.Text:
                // The text is copied before GetNext, because TokenSpan is recomputed from the
                // tokenizer's position.
                var text=tokenizer.TokenSpan.ToString();
                tokenizer.GetNext();
                if (text.StartsWith('#'))
                {
                    return new ParsedTagExpression(text);
                }
                // This check runs before the leading form, so "**x**" takes this branch. For
                // example, "foo**" gives "foo" || "foo_*".
                if (text.EndsWith("**"))
                {
                    return new ParsedLogicalOrOperation(new ParsedNameExpression(text[..^2], defaultNamespace), new ParsedNameExpression(text[..^2]+"_*", defaultNamespace));
                }
                if (text.StartsWith("**"))
                {
                    // For example, "**bar" gives "*:bar" || "*:*_bar".
                    return new ParsedLogicalOrOperation(new ParsedNameExpression("*:"+text[2..], defaultNamespace), new ParsedNameExpression("*:*_"+text[2..], defaultNamespace));
                }
                return new ParsedNameExpression(text, defaultNamespace);
            case ExpressionToken.OpeningBracket:
                return ParseProps(tokenizer);
            case ExpressionToken.OpeningParenthesis:
                return ParseParenthetical(tokenizer, defaultNamespace);
            case ExpressionToken.Exclamation:
                tokenizer.GetNext();
                var operand=ParseOperand(tokenizer, defaultNamespace);
                return new ParsedLogicalNegateOperation(operand);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private static ParsedExpression ParseParenthetical(ExpressionTokenizer tokenizer, string defaultNamespace)
    {
        tokenizer.GetNext();
        var expression=ParseExpression(tokenizer, defaultNamespace, true);
        if (tokenizer.Token!=ExpressionToken.ClosingParenthesis)
        {
            throw new InvalidTokenException(tokenizer);
        }
        tokenizer.GetNext();
        return expression;
    }

    /// <summary>
    /// Parses "[k:v, k=v]", where a repeated key keeps its last value, stray commas are skipped and
    /// "[]" is empty. A missing separator or value throws InvalidTokenException. Input that ends
    /// where a pair or ']' should start throws EndOfStreamException.
    /// </summary>
    private static ParsedExpression ParseProps(ExpressionTokenizer tokenizer)
    {
        var properties=new Dictionary<string, string>();
        // Inside brackets ':' is its own token, so keys and values cannot contain it.
        tokenizer.TextCanContainColon=false;
        try
        {
            while (tokenizer.GetNext())
            {
                switch (tokenizer.Token)
                {
                    case ExpressionToken.ClosingBracket:
                        // This is restored before GetNext so the token after ']' allows colons in
                        // text. The finally block does the same when an exception escapes.
                        tokenizer.TextCanContainColon=true;
                        tokenizer.GetNext();
                        return new ParsedPropsExpression(properties.ToList());
                    case ExpressionToken.Text:
                        var key=tokenizer.TokenSpan.ToString();
                        tokenizer.GetNext(ExpressionToken.Colon, ExpressionToken.EqualsSign);
                        tokenizer.GetNext(ExpressionToken.Text);
                        var value=tokenizer.TokenSpan.ToString();
                        tokenizer.GetNext(ExpressionToken.ClosingBracket, ExpressionToken.Comma);
                        properties[key]=value;
                        if (tokenizer.Token==ExpressionToken.ClosingBracket)
                        {
                            tokenizer.TextCanContainColon=true;
                            tokenizer.GetNext();
                            return new ParsedPropsExpression(properties.ToList());
                        }
                        break;
                    case ExpressionToken.Comma:
                        break;
                    default:
                        throw new InvalidTokenException(tokenizer);
                }
            }
        }
        finally
        {
            tokenizer.TextCanContainColon=true;
        }
        throw new EndOfStreamException();
    }

    private static ParsedExpression ParseRoot(ExpressionTokenizer tokenizer, string defaultNamespace)
    {
        return ParseExpression(tokenizer, defaultNamespace);
    }
}
