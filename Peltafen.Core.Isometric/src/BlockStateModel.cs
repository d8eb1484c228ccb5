/*
 * A block state's model parts together with its named texture references, which it owns and
 * releases on disposal.
 */
using Peltafen.Common;

namespace Peltafen.Core.Isometric;

public class BlockStateModel : IDisposable
{
    public required Dictionary<string, IRef<ITextureWithMetadata>?> Textures { get; set; }
    public required ModelReference[] Parts { get; set; }

    public void Dispose()
    {
        // Disposes every non-null texture reference and skips null entries; Parts is left alone.
        foreach (var kvp in Textures) kvp.Value?.Dispose();
    }
}
