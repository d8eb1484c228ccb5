/*
 * Resolves biome tints from keys that may be exact biome names or patterns. The constructor sorts
 * each entry by its PatternMatcher kind: exact keys go into a name dictionary, and the others are
 * kept as matchers. A lookup tries the exact name first and then tests the patterns in turn.
 */
using System;
using System.Collections.Generic;
using Peltafen.Core.Expressions;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain
{
    public class DictionaryBiomeTintsSource : IBiomeTintsSource
    {
        readonly Dictionary<string, TerrainRendererBiomeTints> _biomeTints = new();
        readonly Dictionary<PatternMatcher, TerrainRendererBiomeTints> _patternTints = new();

        public DictionaryBiomeTintsSource(IReadOnlyDictionary<string, TerrainRendererBiomeTints> biomeTints)
        {
            foreach (var kvp in biomeTints)
            {
                var matcher = new PatternMatcher(kvp.Key.AsMemory());

                // An exact entry always wins over a pattern entry that also matches the same name.
                if (matcher.PatternKind == PatternKind.Exact)
                    _biomeTints[kvp.Key] = kvp.Value;
                else
                    _patternTints[matcher] = kvp.Value;
            }
        }

        public TerrainRendererBiomeTints? GetBiomeTints(IBiome biome)
        {
            if (_biomeTints.TryGetValue(biome.Name, out var tints))
                return tints;

            // When several patterns match, the one that dictionary enumeration reaches first is
            // returned.
            foreach (var kvp in _patternTints)
            {
                if (kvp.Key.IsMatch(biome.Name.AsSpan()))
                    return kvp.Value;
            }

            return null;
        }
    }
}
