using System;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Level.Abstractions.DataSources
{
    /// <summary>
    /// Every member is nullable, so a source can report a value it lacks or cannot read as null.
    /// </summary>
    public interface IPlayerProperties
    {
        /// <summary>
        /// Gets the player location in the world.
        /// </summary>
        WorldPoint? Location { get; }

        /// <summary>
        /// Gets the player angle of viewing.
        /// </summary>
        public double? Rotation { get; }

        /// <summary>
        /// Gets the unique ID of the player.
        /// </summary>
        public Guid? Id { get; }

        /// <summary>
        /// Gets the dimension the player currently resides in
        /// </summary>
        public string? Dimension { get; }
    }
}
