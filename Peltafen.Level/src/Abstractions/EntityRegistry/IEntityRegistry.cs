/*
 * Entity type registry: fetch by index, get or add by text name or by byte key, test presence, and
 * observe additions.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Abstractions.EntityRegistry;

public interface IEntityRegistry
{
    IEntity[] GetEntities();

    IEntity GetOrAddEntity(StringSegment entityName);

    IEntity GetOrAddEntity(BlockKey entityKey);

    IEntity GetEntity(int entityIndex);

    bool HasEntity(string entityId);

    IObservable<IEntity> EntityAdded { get; }
}
