/*
 * Translates numeric biome ids found in world data into registry biomes. It uses an id-to-name map
 * that SetBiomeIds can extend, plus a 4096-slot cache of resolved biomes. SetBiomeIds clears that
 * cache so later GetBiome calls resolve against the new names.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;

using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;


namespace Peltafen.Level.Registry.Biomes
{
    public class BiomeNumberMap : IBiomeNumberMap
    {
        private readonly ConcurrentDictionary<int, string> _map;
        private readonly IBiome[] _biomes = new IBiome[4096];

        public BiomeNumberMap(IBiomeRegistry biomeRegistry, IReadOnlyDictionary<int, string>? mapping = null)
        {
            BiomeRegistry = biomeRegistry;
            _map = mapping == null
                ? new ConcurrentDictionary<int, string>()
                : new ConcurrentDictionary<int, string>(mapping);
        }

        public IBiomeRegistry BiomeRegistry { get; }

        public IBiome GetBiome(int biomeNumber)
        {
            // biomeNumber must lie in 0..4095 or the array access throws. Concurrent misses may
            // both resolve the same number, but the registry returns one instance per name, so
            // both store the same biome.
            IBiome biome = _biomes[biomeNumber];
            if (biome == null)
            {
                biome = GenerateBiome(biomeNumber);
                _biomes[biomeNumber] = biome;
            }

            return biome;
        }

        public void SetBiomeIds(IDictionary<int, string> mappings)
        {
            foreach (KeyValuePair<int, string> map in mappings)
            {
                _map[map.Key] = map.Value;
            }

            Array.Clear(_biomes);
        }

        private IBiome GenerateBiome(int biomeNumber)
        {
            if (!_map.TryGetValue(biomeNumber, out string? biomeName))
            {
                // Unmapped ids still yield a biome; for example, 42 becomes "unknown:42".
                biomeName = "unknown:" + biomeNumber;
            }

            return BiomeRegistry.GetOrAddBiome(biomeName);
        }
    }
}
