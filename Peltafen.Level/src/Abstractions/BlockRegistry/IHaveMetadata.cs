namespace Peltafen.Level.Abstractions.BlockRegistry;

/// <summary>
/// Records are stored and looked up by their type parameter T.
/// </summary>
public interface IHaveMetadata
{
    /// <summary>
    /// Gets associated metadata for the current object.
    /// </summary>
    /// <typeparam name="T">Metadata record type</typeparam>
    /// <returns>Nullable metadata record type</returns>
    T? GetMetadata<T>() where T : class;

    /// <summary>
    /// Sets associated metadata for the current object.
    /// </summary>
    /// <typeparam name="T">Metadata record type</typeparam>
    /// <param name="metadata">Metadata record</param>
    void SetMetadata<T>(T? metadata) where T : class;
}
