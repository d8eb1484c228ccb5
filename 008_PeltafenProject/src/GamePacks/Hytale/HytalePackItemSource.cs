using Peltafen.Common.AsyncProviders;
using Peltafen.Project.GamePacks.Hytale.Model;

namespace Peltafen.Project.GamePacks.Hytale;

public class HytalePackItemSource : AsyncFallbackProviderBase<Item>, IHytaleItemSource
{
}
