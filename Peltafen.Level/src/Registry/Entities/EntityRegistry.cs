/*
 * Interns entity types by their UTF-8 encoded id. Each distinct id gets one Entity and an index
 * from a grow array, and it can be found again by key, by id string or by index. New entities are
 * announced on EntityAdded.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.EntityRegistry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Level.Registry.Entities;

public class EntityRegistry : IEntityRegistry
{
    public EntityRegistry()
    {
        _entities = new ConcurrentDictionary<BlockKey, IEntity>();
    }
    private readonly ConcurrentDictionary<BlockKey, IEntity> _entities;
    private readonly Signal<IEntity> _entitiesAdded = new();
    

    public IEntity[] GetEntities()
    {
        return _entities.Values.ToArray();
    }

    public IEntity GetOrAddEntity(StringSegment entityName)
    {
        return GetOrAddEntity(new BlockKey(System.Text.Encoding.UTF8.GetBytes(entityName.Buffer,entityName.Offset,entityName.Length)));
    }

    private readonly object _entityIndexLock = new();

    private readonly ConcurrentGrowArray<IEntity> _entitiesByIndex = new();
    
    /// <summary>
    /// A lock-free read serves ids that are already known. Under the lock the check, the index
    /// assignment and the insert happen as one step, so two callers cannot create the same entity
    /// twice.
    /// </summary>
    public IEntity GetOrAddEntity(BlockKey entityKey)
    {
        // Fast path
        if (_entities.TryGetValue(entityKey, out var result))
            return result;

        bool wasAdded = false;
        
        lock (_entityIndexLock)
        {
            if (!_entities.TryGetValue(entityKey, out result))
            {
                result = new Entity(entityKey.ToString());
                // The index is set before the entity is put into _entities, so a caller that finds
                // the entity there also finds its index.
                var index = _entitiesByIndex.AddItem(result);
                ((Entity)result).Index = index;
                _entities.TryAdd(entityKey.Clone(), result);
                wasAdded = true;
            }
        }

        // The notice goes out after the lock is released, so subscribers cannot hold up other
        // callers.
        if (wasAdded)
            OnEntityAdded(result);

        return result;
    }

    public IEntity GetEntity(int entityIndex)
    {
        return _entitiesByIndex.GetItem(entityIndex);
    }

    private void OnEntityAdded(IEntity entity)
    {
        // This runs on the thread pool, so the caller does not wait for subscribers, and separate
        // additions may reach subscribers in any order.
        Task.Run(() => _entitiesAdded.OnNext(entity));
    }

    public bool HasEntity(string entityId)
    {
        return _entities.ContainsKey(new BlockKey(System.Text.Encoding.UTF8.GetBytes(entityId)));
    }

    public IObservable<IEntity> EntityAdded => _entitiesAdded.AsObservable();
}
