/*
 * Exposes separate read-only icon providers for blocks and for entities.
 */
using Peltafen.Gui.Services;

namespace Peltafen.AvaloniaApp.Services;

public interface IItemIconRegistry
{
    IItemIconProvider Blocks { get; }
    IItemIconProvider Entities { get; }
}
