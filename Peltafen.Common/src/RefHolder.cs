namespace Peltafen.Common;

public class RefHolder<T> where T : class?, IDisposable
{
    /// <summary>
    /// Returns null for a null itemRef; otherwise wraps itemRef.Value as the holder's Ref.
    /// </summary>
    public static RefHolder<T>? Create(IRef<T>? itemRef) =>
        itemRef is null ? null : new RefHolder<T> { Ref = itemRef.Value };
    
    public required IRef<T> Ref { get; init; }
}
