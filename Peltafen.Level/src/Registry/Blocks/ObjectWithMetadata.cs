/*
 * Base class holding at most one metadata object per exact type, in a concurrent dictionary
 * created on first access; setting null removes that type's entry.
 */
using System;
using System.Collections.Concurrent;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Registry.Blocks
{
    public abstract class ObjectWithMetadata : IHaveMetadata
    {
        private ConcurrentDictionary<Type, object>? _metadataCollection;
        protected ConcurrentDictionary<Type, object> MetadataCollection => _metadataCollection ??= new ConcurrentDictionary<Type, object>();

        public T? GetMetadata<T>() where T : class
        {
            if (MetadataCollection.TryGetValue(typeof(T), out var result))
            {
                return (T) result;
            }

            return default;
        }

        public void SetMetadata<T>(T? metadata) where T : class
        {
            if (metadata == null)
            {
                MetadataCollection.TryRemove(typeof(T), out _);
                return;
            }

            // Replaces any existing value; the stored object is always a T, so the cast in
            // GetMetadata holds.
            MetadataCollection.AddOrUpdate(
                typeof(T),
                metadata,
                (_, _) => metadata);
        }
    }
}
