/*
 * Base node of parsed expression trees, with two shared constant nodes, True and False, that print
 * by name. Equality compares the ToString text of objects of the same runtime type, and the hash
 * uses that same text. Separately built trees with identical printed form therefore count as
 * equal.
 */
namespace Peltafen.Core.Expressions;

public class ParsedExpression
{
	public static readonly ParsedExpression True = new();
	public static readonly ParsedExpression False = new();

	public override string ToString()
	{
		if (ReferenceEquals(this, True))
		{
			return "True";
		}
		if (ReferenceEquals(this, False))
		{
			return "False";
		}
		
		return base.ToString()!;
	}

	protected bool Equals(ParsedExpression other)
	{
		return ToString() == other.ToString();
	}

	public override bool Equals(object? obj)
	{
		if (obj is null)
		{
			return false;
		}
		if (ReferenceEquals(this, obj))
		{
			return true;
		}
		if (obj.GetType() != GetType())
		{
			return false;
		}
		return Equals((ParsedExpression)obj);
	}

	public override int GetHashCode()
	{
		return ToString()?.GetHashCode(StringComparison.Ordinal) ?? 0;
	}

	public static bool operator ==(ParsedExpression? left, ParsedExpression? right)
	{
		// The static object.Equals handles nulls and identical references before it calls the
		// virtual Equals.
		return Equals(left, right);
	}

	public static bool operator !=(ParsedExpression? left, ParsedExpression? right)
	{
		return !Equals(left, right);
	}
}
