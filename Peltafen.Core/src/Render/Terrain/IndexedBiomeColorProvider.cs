/*
 * Lazily resolves and caches one color per biome index. A color string from the source is parsed
 * with the stylesheet color parser, and an unparseable string becomes transparent. When the source
 * gives no color, one is derived from a hash of the biome name, so the same name always gives the
 * same color.
 */
using System.IO.Hashing;
using CommunityToolkit.HighPerformance;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain;

public class IndexedBiomeColorProvider(IBiomeRegistry biomeRegistry, IBiomeColorSource source)
    : ITerrainRendererBiomeColorProvider
{
    /// <summary>
    /// Indexed by biome index, so indices must be in [0, 1024); null means not resolved yet.
    /// </summary>
    private readonly Rgba32?[] _colors = new Rgba32?[1024];

    public Rgba32? GetBiomeColor(int biomeIndex)
    {
        Rgba32? color = _colors[biomeIndex];
        if (color != null)
            return color;

        var biome = biomeRegistry.GetBiome(biomeIndex);
        var biomeColor = source.GetBiomeColor(biome);
        _colors[biomeIndex] = color = biomeColor == null ? GetAutoBiomeColor(biome.Name) : StylesheetCompilationContext.ParseColor(biomeColor, out var result) ? result : Color.Transparent.ToPixel<Rgba32>();
        return color;
    }

    private Rgba32 GetAutoBiomeColor(string biomeName)
    {
        var hash = new XxHash32();
        // Hashes the name's UTF-16 bytes, because AsBytes reinterprets the chars. The first three
        // hash bytes become red, green and blue, and the three-argument constructor leaves the
        // color opaque.
        hash.Append(biomeName.AsSpan().AsBytes());
        var bytes = hash.GetCurrentHash();
        return new Rgba32(bytes[0], bytes[1], bytes[2]);
    }
}
