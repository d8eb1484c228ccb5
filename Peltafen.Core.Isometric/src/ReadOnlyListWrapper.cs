/// <summary>
/// Gives a read-only view over a List&lt;T&gt; by implementing the non-generic IList,
/// IList&lt;T&gt; and IReadOnlyList&lt;T&gt;, all explicitly, so the members are only reachable
/// through those interfaces. Reads such as the indexers, Count, Contains, IndexOf, CopyTo and
/// enumeration go straight to the wrapped list, so later changes to that list show through the
/// wrapper. Every member that would change contents, including both indexer setters, throws
/// NotSupportedException. IsReadOnly and IsFixedSize report true, and IsSynchronized reports false.
/// SyncRoot returns the wrapper itself rather than the list.
/// </summary>
internal sealed class ReadOnlyListWrapper<T>(List<T> items)
    : System.Collections.IList, IList<T>, IReadOnlyList<T>
{
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return ((System.Collections.IEnumerable)items).GetEnumerator();
    }

    int System.Collections.ICollection.Count => items.Count;
    bool System.Collections.ICollection.IsSynchronized => false;
    object System.Collections.ICollection.SyncRoot => this;

    void System.Collections.ICollection.CopyTo(Array array, int index)
    {
        ((System.Collections.ICollection)items).CopyTo(array, index);
    }

    object? System.Collections.IList.this[int index]
    {
        get => items[index];
        set => throw new NotSupportedException();
    }

    bool System.Collections.IList.IsFixedSize => true;
    bool System.Collections.IList.IsReadOnly => true;

    int System.Collections.IList.Add(object? value)
    {
        throw new NotSupportedException();
    }

    void System.Collections.IList.Clear()
    {
        throw new NotSupportedException();
    }

    bool System.Collections.IList.Contains(object? value)
    {
        return ((System.Collections.IList)items).Contains(value);
    }

    int System.Collections.IList.IndexOf(object? value)
    {
        return ((System.Collections.IList)items).IndexOf(value);
    }

    void System.Collections.IList.Insert(int index, object? value)
    {
        throw new NotSupportedException();
    }

    void System.Collections.IList.Remove(object? value)
    {
        throw new NotSupportedException();
    }

    void System.Collections.IList.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return ((IEnumerable<T>)items).GetEnumerator();
    }

    int IReadOnlyCollection<T>.Count => items.Count;
    T IReadOnlyList<T>.this[int index] => items[index];

    int ICollection<T>.Count => items.Count;
    bool ICollection<T>.IsReadOnly => true;

    void ICollection<T>.Add(T item)
    {
        throw new NotSupportedException();
    }

    void ICollection<T>.Clear()
    {
        throw new NotSupportedException();
    }

    bool ICollection<T>.Contains(T item)
    {
        return items.Contains(item);
    }

    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
    {
        items.CopyTo(array, arrayIndex);
    }

    bool ICollection<T>.Remove(T item)
    {
        throw new NotSupportedException();
    }

    T IList<T>.this[int index]
    {
        get => items[index];
        set => throw new NotSupportedException();
    }

    int IList<T>.IndexOf(T item)
    {
        return items.IndexOf(item);
    }

    void IList<T>.Insert(int index, T item)
    {
        throw new NotSupportedException();
    }

    void IList<T>.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }
}
