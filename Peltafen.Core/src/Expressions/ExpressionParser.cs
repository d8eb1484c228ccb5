/*
 * Turns expression text into a tree of parsed nodes by recursive descent over the tokens from
 * ExpressionTokenizer. ParseExpression reads one operand and then loops over binary operators,
 * while ParseOperand handles names, tags, negation, parenthesised groups and bracketed property
 * lists. Precedence follows the numeric order of BinaryOperator, with lower values binding more
 * tightly, and adjacent operands with no operator between them are joined by AND. The tokenizer is
 * shared state, and each operand parser leaves it on the first token after what it consumed.
 */
using System.Buffers;

namespace Peltafen.Core.Expressions;

public static class ExpressionParser
{
    public static ParsedExpression Parse(ReadOnlyMemory<char> expressionText, string? defaultNamespace)
    {
        var scanner = new ExpressionTokenizer(expressionText);
        // An empty input has no first token and is rejected.
        if (!scanner.GetNext())
            throw new InvalidTokenException(scanner);

        return ParseRoot(scanner, defaultNamespace);
    }

    private static ParsedBinaryOperation CreateParsedBinaryOperation(BinaryOperator op, ParsedExpression left, ParsedExpression right) => 
        op switch
        {
            BinaryOperator.And =>
                new ParsedLogicalAndOperation(left, right),
            BinaryOperator.Xor =>
                new ParsedLogicalXorOperation(left, right),
            BinaryOperator.Or =>
                new ParsedLogicalOrOperation(left, right),
            _ => throw new ArgumentOutOfRangeException(nameof(op))
        };

    /// <summary>
    /// Tokens that can start an operand signal an implicit AND and are left in place for the
    /// operand parser; comma and caret are consumed unless only peeking.
    /// </summary>
    private static BinaryOperator ParseBinaryOperator(ExpressionTokenizer tokenizer, bool peek = false)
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
                    tokenizer.GetNext();
                return BinaryOperator.Or;
            case ExpressionToken.Caret:
                if (!peek)
                    tokenizer.GetNext();
                return BinaryOperator.Xor;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    
    private static ParsedExpression ParseExpression(ExpressionTokenizer tokenizer, string? defaultNamespace, bool isParenthetical = false, BinaryOperator? parentOp = null)
    {
        ParsedExpression expression = ParseOperand(tokenizer, defaultNamespace);

        BinaryOperator? currentNodeOp = null;
        
        while (true)
        {
            if (tokenizer.Eof)
            {
                // this is an error - parenthesis opened but not closed
                if (isParenthetical)
                    throw new InvalidTokenException(tokenizer);
                
                return expression;
            }

            // this is an error when isParenthetical is false
            if (tokenizer.Token == ExpressionToken.ClosingParenthesis)
            {
                if (isParenthetical)
                    return expression;

                throw new InvalidTokenException(tokenizer);
            }

            // In a nested call, a looser operator ends this level, so the caller attaches it above
            // the subtree built here.
            if (parentOp != null)
            {
                var peekedNextOp = ParseBinaryOperator(tokenizer, peek: true);
                if (peekedNextOp > parentOp)
                    return expression;
            }
            
            var nextOp = ParseBinaryOperator(tokenizer, peek: false);
            // A tighter operator after a looser one rebuilds the right operand: with X lower than
            // Y, a Y b X c becomes Y(a, X(b, c)). The cast holds because currentNodeOp is set only
            // once a binary node exists.
            if (currentNodeOp != null && nextOp < currentNodeOp)
            {
                // bind our right side more tightly
                var right = ((ParsedBinaryOperation)expression).Right;
                // The nested call returns at an operator looser than nextOp, at a closing
                // parenthesis or at the end, and this loop then carries on at the current level.
                ParsedExpression changedRight = ParseExpression(tokenizer, defaultNamespace, isParenthetical, nextOp);
                var newRight = CreateParsedBinaryOperation(nextOp, right, changedRight);
                ((ParsedBinaryOperation)expression).Right = newRight;
            }
            else
            {
                // Equal or looser operators build left to right, so a Y b Y c becomes Y(Y(a, b),
                // c).
                var right = ParseOperand(tokenizer, defaultNamespace);
                expression = CreateParsedBinaryOperation(nextOp, expression, right);
                currentNodeOp = nextOp;
            }
        }
    }

    private static ParsedExpression ParseOperand(ExpressionTokenizer tokenizer, string? defaultNamespace)
    {
        switch (tokenizer.Token)
        {
            case ExpressionToken.Text:
            {
                var text = tokenizer.TokenSpan.ToString();
                tokenizer.GetNext();
                
                if (text.StartsWith('#'))
                    return new ParsedTagExpression(text);
                
                // A trailing ** matches the name itself or the name with an underscore suffix:
                // wood** becomes wood OR wood_*.
                if (text.EndsWith("**"))
                    return new ParsedLogicalOrOperation(new ParsedNameExpression(text[..^2], defaultNamespace), new ParsedNameExpression(text[..^2] + "_*", defaultNamespace));
                
                // A leading ** matches the name in any namespace, alone or after an underscore
                // prefix: **log becomes *:log OR *:*_log.
                if (text.StartsWith("**"))
                    return new ParsedLogicalOrOperation(new ParsedNameExpression("*:" + text[2..], defaultNamespace), new ParsedNameExpression("*:*_" + text[2..], defaultNamespace));
                
                return new ParsedNameExpression(text, defaultNamespace);
            }
            case ExpressionToken.OpeningBracket:
                return ParseProps(tokenizer);
            case ExpressionToken.OpeningParenthesis:
                return ParseParenthetical(tokenizer, defaultNamespace);
            case ExpressionToken.Exclamation:
                tokenizer.GetNext();
                // Negation takes a single operand only, so !a b parses as AND(!a, b).
                return new ParsedLogicalNegateOperation(ParseOperand(tokenizer, defaultNamespace));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private static ParsedExpression ParseParenthetical(ExpressionTokenizer tokenizer, string? defaultNamespace)
    {
        tokenizer.GetNext();
        var expression = ParseExpression(tokenizer, defaultNamespace, isParenthetical: true);
        if (tokenizer.Token != ExpressionToken.ClosingParenthesis)
            throw new InvalidTokenException(tokenizer);
        tokenizer.GetNext();
        return expression;
    }

    private static ParsedExpression ParseProps(ExpressionTokenizer tokenizer)
    {
        var properties = new Dictionary<string, string>();
        // Inside brackets a colon separates a property from its value, so the tokenizer must not
        // fold it into text; the finally block restores the flag on every exit.
        tokenizer.TextCanContainColon = false;

        try
        {
            while (tokenizer.GetNext())
            {
                switch (tokenizer.Token)
                {
                    case ExpressionToken.ClosingBracket:
                        tokenizer.TextCanContainColon = true;
                        tokenizer.GetNext();
                        return new ParsedPropsExpression(properties.ToList());
                    case ExpressionToken.Text:
                    {
                        var propName = tokenizer.TokenSpan.ToString();
                        // Each entry is a name, then a colon or equals sign, then a value, then a
                        // comma or the closing bracket.
                        tokenizer.GetNext([ExpressionToken.Colon, ExpressionToken.EqualsSign]);
                        tokenizer.GetNext([ExpressionToken.Text]);
                        var propValue = tokenizer.TokenSpan.ToString();

                        tokenizer.GetNext([ExpressionToken.ClosingBracket, ExpressionToken.Comma]);
                        
                        // A repeated property name keeps its last value.
                        properties[propName] = propValue;

                        if (tokenizer.Token == ExpressionToken.ClosingBracket)
                        {
                            tokenizer.TextCanContainColon = true;
                            tokenizer.GetNext();
                            return new ParsedPropsExpression(properties.ToList());
                        }
                        break;
                    }
                    // Stray commas are skipped, so [a=b,] and [,a=b] are both accepted.
                    case ExpressionToken.Comma:
                        break;
                    default:
                        throw new InvalidTokenException(tokenizer);
                }
            }
        }
        finally
        {
            tokenizer.TextCanContainColon = true;
        }
        
        // Input that ends before the closing bracket lands here.
        throw new EndOfStreamException();
    }
    
    private static ParsedExpression ParseRoot(ExpressionTokenizer tokenizer, string? defaultNamespace)
    {
        return ParseExpression(tokenizer, defaultNamespace);
    }
}
