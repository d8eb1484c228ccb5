/*
 * Entity type contract: a name from IHaveName plus an integer registry index.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Abstractions.EntityRegistry;

public interface IEntity : IHaveName
{
    int Index { get; }
}
