/*
 * Computes a value once from a factory and a stored argument; later reads return the cached value
 * without taking the lock.
 */
namespace Peltafen.Common;

public class NonCapturingLazy<TParam, TValue>
{
	private Func<TParam, TValue>? _factory;
	private readonly TParam _param;

	private bool _isValueCreated;
	private TValue? _value;
	/// <summary>
	/// Not readonly: SpinLock is a mutable struct, and a readonly field would make Enter run on a
	/// copy.
	/// </summary>
	private SpinLock _spinLock;

	public NonCapturingLazy(Func<TParam, TValue> factory, TParam param)
	{
		_factory = factory;
		_param = param;
	}

	public TValue Value
	{
		get
		{
			if (!_isValueCreated)
			{
				return CreateValue()!;
			}

			return _value!;
		}
	}

	private TValue? CreateValue()
	{
		var lockTaken = false;
		_spinLock.Enter(ref lockTaken);
		try
		{
			// Rechecked under the lock so the factory runs once; if it throws, the flag stays
			// false and the next read retries.
			if (!_isValueCreated)
			{
				_value = _factory!(_param);
				_factory = null; // set to nul to allow it to be garbage collected
				_isValueCreated = true;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_spinLock.Exit();
			}
		}

		return _value;
	}
}
