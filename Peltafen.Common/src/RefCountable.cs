using System.Diagnostics.CodeAnalysis;

namespace Peltafen.Common;

public static class RefCountable
{
	[return: NotNullIfNotNull(nameof(item))]
	public static IRef<T>? Create<T>(T? item)
		where T : class, IDisposable
	{
		if (item == null)
			return null;
		return new IRef<T>(new RefState<T>(item));
	}

	[return: NotNullIfNotNull(nameof(item))]
	public static IRefC<T>? CreateC<T>(T? item)
		where T : class, IDisposable
	{
		if (item == null)
			return null;
		return new IRefC<T>(new RefState<T>(item));
	}
}

/// <summary>
/// Copying this struct copies the state reference without adding a count, so only one copy should
/// be disposed. Use Clone for a counted share.
/// </summary>
public struct IRef<T> : IDisposable where T : class, IDisposable
{
	private RefState<T>? _state;
	private bool _isInitialized;

	/// <summary>
	/// Reads 0 for an empty or disposed handle.
	/// </summary>
	public int RefCount => _state?.RefCount ?? 0;
	/// <summary>
	/// default(IRef&lt;T&gt;) is empty: Item throws InvalidOperationException and Dispose does
	/// nothing.
	/// </summary>
	public bool IsEmpty => !_isInitialized;

	internal IRef(RefState<T> state)
	{
		_state = state;
		_isInitialized = true;
	}

	public T Item
	{
		get
		{
			if (!_isInitialized)
			{
				throw new InvalidOperationException(typeof(IRef<T>).FullName + " is empty");
			}

			// Read _state before calling Item because there's a chance
			// that another thread calls Dispose after Item already acquired.
			// After _state is set to null, IItem may be collected.
			var state = _state ?? throw new ObjectDisposedException(typeof(IRef<T>).FullName);
			var item = Volatile.Read(ref state.Item);
			if (item == null)
				throw new ObjectDisposedException(typeof(T).FullName);

			return item;
		}
	}

	public IRef<T> Clone()
	{
		var state = _state;
		if (state == null)
			throw new ObjectDisposedException(typeof(IRef<T>).FullName);

		// AddRef throws once the count has reached zero, so a clone cannot revive an item that was
		// already disposed.
		state.AddRef();
		return new IRef<T>(state);
	}

	public void Dispose()
	{
		var state = _state;
		if (state == null)
			return;

		// Before releasing, set _state to null so Item could throw ObjectDisposedException.
		_state = null;
		state.Release();
	}

	public override string ToString()
	{
		return _state == null ? $"Disposed {nameof(IRef<T>)}<{typeof(T).Name}>" : $"{nameof(IRef<T>)}<{typeof(T).Name}>";
	}
}

/// <summary>
/// Copies of this reference share one _state, so Dispose on any copy releases once, and later Item
/// reads throw.
/// </summary>
public class IRefC<T> : IDisposable where T : class, IDisposable
{
	private RefState<T>? _state;
	private bool _isInitialized;

	internal IRefC(RefState<T> state)
	{
		_state = state;
		_isInitialized = true;
	}

	public T Item
	{
		get
		{
			if (!_isInitialized)
			{
				throw new InvalidOperationException(typeof(IRefC<T>).FullName + " is empty");
			}

			// Read _state before calling Item because there's a chance
			// that another thread calls Dispose after Item already acquired.
			// After _state is set to null, Item may be collected.
			var state = _state ?? throw new ObjectDisposedException(typeof(IRefC<T>).FullName);
			var item = Volatile.Read(ref state.Item);
			if (item == null)
				throw new ObjectDisposedException(typeof(T).FullName);

			return item;
		}
	}

	public IRefC<T> Clone()
	{
		var state = _state;
		if (state == null)
			throw new ObjectDisposedException(typeof(IRefC<T>).FullName);

		state.AddRef();
		return new IRefC<T>(state);
	}

	public void Dispose()
	{
		var state = _state;
		if (state == null)
			return;

		// Before releasing, set _state to null so Item could throw ObjectDisposedException.
		_state = null;
		state.Release();
	}

	public override string ToString()
	{
		return _state == null ? $"Disposed {nameof(IRefC<T>)}<{typeof(T).Name}>" : $"{nameof(IRefC<T>)}<{typeof(T).Name}>";
	}
}

/// <summary>
/// Shared by every handle to one item. The count starts at 1 for the creating handle, and the item
/// is disposed when it reaches 0.
/// </summary>
internal sealed class RefState<T> where T : class, IDisposable
{
	private int _refCount;
	internal T? Item;

	internal int RefCount => _refCount;

	internal RefState(T item)
	{
		Item = item;
		_refCount = 1;
	}

	internal void AddRef()
	{
		while (true)
		{
			// Compare-and-swap is used instead of Interlocked.Increment so a count of zero is
			// never raised back to one.
			var originalCount = Volatile.Read(ref _refCount);
			if (originalCount <= 0)
				throw new ObjectDisposedException(typeof(T).FullName);

			var incrementedCount = originalCount + 1;
			if (Interlocked.CompareExchange(ref _refCount, incrementedCount, originalCount) == originalCount)
				break;
		}
	}

	internal void Release()
	{
		var decrementedCount = Interlocked.Decrement(ref _refCount);

		if (decrementedCount < 0)
		{
			// Rollback. Edge case where dispose is called multiple times.
			Interlocked.Increment(ref _refCount);
			throw new InvalidOperationException("Reference count went below zero.");
		}
		else if (decrementedCount == 0)
		{
			// The exchange lets only the release that reaches zero dispose. Readers then see null
			// and throw ObjectDisposedException.
			Interlocked.Exchange(ref Item, default)?.Dispose(); // Note that Volatile.Write does not guarantee Item is not null
		}
	}
}
