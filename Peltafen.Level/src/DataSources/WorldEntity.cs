/*
 * Immutable value holder behind IWorldEntity. The id, block location and custom name are fixed by
 * the constructor and only read afterwards.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources
{
    // ReSharper disable once InconsistentNaming
    public class WorldEntity : IWorldEntity
    {
        public WorldEntity(string id, BlockPoint location, string customName)
        {
            Id = id;
            Location = location;
            CustomName = customName;
        }

        public string Id { get; }
        public BlockPoint Location { get; }
        public string CustomName { get; }
    }
}
