/*
 * Interns biomes by the UTF-8 bytes of their name and gives each new one the next sequential
 * index, so GetBiome(index) and Biome.Index agree. GetOrAddBiome first checks the dictionary
 * without a lock, then rechecks and creates under _biomeIndexLock. New biomes are announced
 * through BiomeAdded on a thread-pool task once the lock is released.
 */
using System.Collections.Concurrent;
using System.Text;

using Microsoft.Extensions.Primitives;

using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;

using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;


namespace Peltafen.Level.Registry.Biomes
{
    public class BiomeRegistry : IBiomeRegistry
    {
        private readonly ConcurrentDictionary<BlockKey, IBiome> _biomes;
        private readonly Signal<IBiome> _biomesAdded = new();
        private readonly object _biomeIndexLock = new();
        private readonly ConcurrentGrowArray<IBiome> _biomesByIndex = new ConcurrentGrowArray<IBiome>();

        public BiomeRegistry()
        {
            _biomes = new ConcurrentDictionary<BlockKey, IBiome>();
        }

        public IBiome[] GetBiomes()
        {
            return _biomes.Values.ToArray();
        }

        public IBiome GetOrAddBiome(StringSegment biomeName)
        {
            // Only the segment's span of its buffer is encoded, so a name cut from a larger string
            // resolves to the same key as the bare name.
            return GetOrAddBiome(new BlockKey(Encoding.UTF8.GetBytes(biomeName.Buffer, biomeName.Offset,
                biomeName.Length)));
        }

        public IBiome GetOrAddBiome(BlockKey biomeKey)
        {
            // Try fast path first (no lock)
            if (_biomes.TryGetValue(biomeKey, out IBiome? biome)) return biome;

            bool added = false;
            lock (_biomeIndexLock)
            {
                // Rechecked under the lock so two racing callers cannot create two Biome objects
                // or use up two indexes for one name. Index is set before the biome becomes
                // visible in _biomes.
                if (!_biomes.TryGetValue(biomeKey, out biome))
                {
                    biome = new Biome(biomeKey.ToString());
                    int index = _biomesByIndex.AddItem(biome);
                    ((Biome)biome).Index = index;
                    _biomes.TryAdd(biomeKey.Clone(), biome);
                    added = true;
                }
            }

            if (added) OnBiomeAdded(biome);
            return biome;
        }

        public IBiome GetBiome(int biomeIndex)
        {
            return _biomesByIndex.GetItem(biomeIndex);
        }

        private void OnBiomeAdded(IBiome biome)
        {
            // Signal nobody is listening synchronous. If anybody is listening then
            // the original caller will be blocked until the listeners are finished.

            // Therefor there is no synchronous possibility to alter the _biomes collection
            // while some other thread is enumerating the collection.
            Task.Run(() =>
            {
                // Each notification runs on its own task, so listeners may receive biomes in a
                // different order than they were added.
                _biomesAdded.OnNext(biome);
            });
            
        }
        
        public bool HasBiome(string biomeId)
        {
            return _biomes.ContainsKey(new BlockKey(Encoding.UTF8.GetBytes(biomeId)));
        }

        public IObservable<IBiome> BiomeAdded => _biomesAdded.AsObservable();
    }
}
