/*
 * Maps a biome to a color string by looking up the biome's name in the supplied dictionary; names
 * without an entry give null.
 */
using System.Collections.Generic;
using Peltafen.Core.BlockModelRender;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain
{
    public class DictionaryBiomeColorSource : IBiomeColorSource
    {
        readonly IReadOnlyDictionary<string, string> _biomeColors;

        public DictionaryBiomeColorSource(IReadOnlyDictionary<string, string> biomeColors)
        {
            _biomeColors = biomeColors;
        }

        public string? GetBiomeColor(IBiome biome)
        {
            if (!_biomeColors.TryGetValue(biome.Name, out var color))
                return null;

            return color;
        }
    }
}
