// Stand-in for Collections.Pooled's PooledSet<T> and ClearMode: a plain HashSet<T>, without array pooling, so the clear mode changes nothing.
namespace Collections.Pooled;

public enum ClearMode
{
    Never,
}

public class PooledSet<T> : HashSet<T>
{
    public PooledSet(ClearMode clearMode)
    {
    }
}
