/*
 * Holds the entities of one Bedrock chunk, built from entity NBT records already loaded from
 * LevelDB.
 */
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Registry;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;
using Peltafen.Geometry;
using CommunityToolkit.HighPerformance;


namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockWorldEntityChunk : IWorldEntityChunk
{
    public BedrockWorldEntityChunk(ChunkPoint location, IReadOnlyList<IWorldEntity> entities)
    {
        Location = location;
        Entities = entities;
    }

    public void Dispose()
    {
    }

    public ChunkPoint Location { get; }
    public IReadOnlyList<IWorldEntity> Entities { get; }

    /// <summary>
    /// Each tag is cast to CompoundTag and its "identifier" is registered in the entity registry.
    /// The position keeps only X and Z from the Pos list, each floored, so Pos [-0.5, 64, 10.7]
    /// gives block (-1, 10). The chunk owns nothing, so Dispose does nothing.
    /// </summary>
    public static IWorldEntityChunk Create(ChunkPoint chunkPoint, List<RootTag> entityTags, IWorldRegistry registry)
    {
        var resultEntities = new List<IWorldEntity>();
        foreach (var entityTag in entityTags.Cast<CompoundTag>())
        {
            var entityId = entityTag["identifier"].GetAsString();

            registry.EntityRegistry.GetOrAddEntity(entityId);
            var pos = entityTag.Find<ListTag>("Pos");
            var blockPos = new BlockPoint(
                (int)Math.Floor(pos[0].GetAsDouble()),
                (int)Math.Floor(pos[2].GetAsDouble()));
            resultEntities.Add(new WorldEntity(entityId, blockPos, null));
        }

        return new BedrockWorldEntityChunk(chunkPoint, resultEntities);
    }
}
