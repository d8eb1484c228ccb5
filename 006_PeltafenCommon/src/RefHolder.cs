namespace Peltafen.Common;

public class RefHolder<T> where T : class?, IDisposable
{
    public static RefHolder<T>? Create(IRef<T>? e) =>
        e is null ? null : new RefHolder<T> { Ref = e.Value };
    
    public required IRef<T> Ref { get; init; }
}
