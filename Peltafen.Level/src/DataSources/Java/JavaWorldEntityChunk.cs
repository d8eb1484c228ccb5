/*
 * Builds the entity list of one chunk from its NBT, registering each entity id with the registry
 * as it goes.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorldEntityChunk : IWorldEntityChunk
{
    public JavaWorldEntityChunk(ChunkPoint location, IReadOnlyList<IWorldEntity> entities)
    {
        Location = location;
        Entities = entities;
    }

    public ChunkPoint Location { get; }
    public IReadOnlyList<IWorldEntity> Entities { get; }

    public static IWorldEntityChunk? Create(ChunkPoint chunkPoint, RootTag chunkData, IWorldRegistry registry)
    {
        
        // A chunk with no Entities list yields null, while an empty list yields a chunk with no
        // entities.
        var worldEntitiesList = chunkData.Find<ListTag>("Entities");

        if (worldEntitiesList == null)
        {
            return null;
        }

        var entities = new List<IWorldEntity>();
        
        // Every entry is cast to a compound, so a non-compound entry throws.
        foreach (var worldEntityNbtTag in worldEntitiesList.Cast<CompoundTag>())
        {
            var entityId = worldEntityNbtTag["id"].GetAsString();
            registry.EntityRegistry.GetOrAddEntity(entityId);

            var posNbtTag = worldEntityNbtTag.Find<ListTag>("Pos");

            // Only x and z are kept, each floored to a whole block, so -0.5 becomes -1 rather than
            // 0; y is dropped.
            var location = new BlockPoint((int) Math.Floor(posNbtTag[0].GetAsDouble()), (int) Math.Floor(posNbtTag[2].GetAsDouble()));
            // The name is null when there is no CustomName tag.
            var name = worldEntityNbtTag.Find("CustomName")?.GetAsString();
            entities.Add(new WorldEntity(entityId, location, name));
        }

        return new JavaWorldEntityChunk(chunkPoint, entities);
    }

    public void Dispose()
    {
    }
}
