/*
 * Stores the two providers passed to the constructor and returns them from read-only properties
 * that never replace them.
 */
using Peltafen.Gui.Services;

namespace Peltafen.AvaloniaApp.Services;

public class ItemIconRegistry(IItemIconProvider blocks, IItemIconProvider entities) : IItemIconRegistry
{
    public IItemIconProvider Blocks { get; } = blocks;
    public IItemIconProvider Entities { get; } = entities;
}
