/*
 * Splits an expression string into tokens one at a time. Each GetNext call skips whitespace and
 * records the token kind, start and length, and callers read the text through TokenSpan. Brackets,
 * parentheses, comma, caret, '!' and '=' are one-character tokens. A colon is one too, but only
 * when TextCanContainColon is false. Any other run of characters, up to whitespace or one of those
 * characters, is a Text token. At the end of input Eof is set and GetNext returns false.
 * ExpectTokens throws an exception quoting the current token text when its kind is not listed.
 */
using System.Runtime.CompilerServices;

namespace Peltafen.Core.Expressions;

public class ExpressionTokenizer
{
	public bool TextCanContainColon { get; set; } = true;

	public ExpressionTokenizer(ReadOnlyMemory<char> expression)
	{
		Expression = expression;
		// This starts one before the first character because GetNext increments before reading.
		// Afterwards ParsingPosition rests on the last character of the current token.
		ParsingPosition = -1;
		TokenLength = 0;
	}

	public bool GetNext()
	{
		TokenLength = 0;
		Token = ExpressionToken.None;
		ParsingPosition++;

		while (ParsingPosition < Expression.Length && char.IsWhiteSpace(Expression.Span[ParsingPosition]))
		{
			ParsingPosition++;
		}

		TokenPosition = ParsingPosition;
		if (ParsingPosition >= Expression.Length)
		{
			Eof = true;
			return false;
		}

		switch (Expression.Span[ParsingPosition])
		{
			case '[':
				Token = ExpressionToken.OpeningBracket;
				TokenLength = 1;
				return true;

			case ']':
				Token = ExpressionToken.ClosingBracket;
				TokenLength = 1;
				return true;

			case '(':
				Token = ExpressionToken.OpeningParenthesis;
				TokenLength = 1;
				return true;

			case ')':
				Token = ExpressionToken.ClosingParenthesis;
				TokenLength = 1;
				return true;

			case ':' when !TextCanContainColon:
				Token = ExpressionToken.Colon;
				TokenLength = 1;
				return true;

			case ',':
				Token = ExpressionToken.Comma;
				TokenLength = 1;
				return true;

			case '^':
				Token = ExpressionToken.Caret;
				TokenLength = 1;
				return true;

			case '!':
				Token = ExpressionToken.Exclamation;
				TokenLength = 1;
				return true;

			case '=':
				Token = ExpressionToken.EqualsSign;
				TokenLength = 1;
				return true;

			default:
				Token = ExpressionToken.Text;
				TokenLength = 1;
				// For "stone=1" the loop stops before '=' and gives Text "stone" with length 5.
				// The next call starts at '='.
				while (ParsingPosition + 1 < Expression.Length &&
				       !char.IsWhiteSpace(Expression.Span[ParsingPosition + 1]) &&
				       IsValidTextCharacter(Expression.Span[ParsingPosition + 1]))
				{
					TokenLength++;
					ParsingPosition++;
				}

				return true;
		}
	}

	private bool IsValidTextCharacter(char c)
	{
		return c is not ('!' or '(' or ')' or ',' or '=' or '[' or ']' or '^') &&
		       (TextCanContainColon || c != ':');
	}

	/// <summary>
	/// This advances first and checks afterwards. At end of input Token is None, so the check
	/// throws unless None is listed.
	/// </summary>
	public bool GetNext(params ExpressionToken[] expectedTokens)
	{
		var result = GetNext();
		ExpectTokens(expectedTokens);
		return result;
	}

	public ReadOnlyMemory<char> Expression { get; }
	public ReadOnlySpan<char> TokenSpan => Expression.Span.Slice(TokenPosition, TokenLength);
	public int ParsingPosition { get; private set; }
	public int TokenLength { get; private set; }
	public int TokenPosition { get; private set; }
	public ExpressionToken Token { get; private set; }
	public bool Eof { get; private set; }

	public void ExpectTokens(params ExpressionToken[] tokens)
	{
		if (!tokens.Contains(Token))
		{
			throw new InvalidTokenException(this);
		}
	}
}

public class InvalidTokenException : Exception
{
	public InvalidTokenException(string message) : base(message)
	{
	}

	public InvalidTokenException(ExpressionTokenizer tokenizer) : this(GetMessageFromTokenizer(tokenizer))
	{
	}

	private static string GetMessageFromTokenizer(ExpressionTokenizer tokenizer)
	{
		return "Invalid token \"" + tokenizer.TokenSpan.ToString() + "\"";
	}
}
