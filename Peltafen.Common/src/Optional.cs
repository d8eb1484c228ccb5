/*
 * Wraps a value that may be absent; reading Value, or converting implicitly to T, throws when it
 * is absent.
 */
namespace Peltafen.Common;

public static class Optional
{
	public static Optional<T> Empty<T>()
	{
		return Optional<T>.Empty;
	}
}

public class Optional<T>
{
	public static readonly Optional<T> Empty = new Optional<T>();

	private T? _value;

	public T Value
	{
		get
		{
			if (!HasValue)
				throw new InvalidOperationException("Optional has no value");
			return _value!;
		}
	}

	public Optional()
	{
	}

	public Optional(T value)
	{
		_value = value;
		HasValue = true;
	}

	public bool HasValue { get; private set; }
	public static implicit operator T(Optional<T> opt) => opt.Value;
	/// <summary>
	/// Any T converts, including null, which produces an Optional whose HasValue is true.
	/// </summary>
	public static implicit operator Optional<T>(T value) => new Optional<T>(value);
}
