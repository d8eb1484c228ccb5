/*
 * Describes a biome by its full id and splits that id once into a namespace and a bare name, both
 * exposed as spans. Index is assigned by the registry.
 */
using System.Collections.Frozen;

using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Level.Registry.Biomes
{
    public class Biome : IBiome, IHaveName
    {
        private readonly string _nameOnly;
        private readonly string _namespaceOnly;

        public Biome(string id)
        {
            Name = id;
            // NameOnly and NamespaceOnly reflect the id passed here; assigning Name later does not
            // update them.
            NamespaceParser.GetNameAndNamespace(Name, out _namespaceOnly, out _nameOnly);
        }

        public string Name { get; set; }
        public ReadOnlySpan<char> NameOnly => _nameOnly.AsSpan();
        public ReadOnlySpan<char> NamespaceOnly => _namespaceOnly.AsSpan();
        public int Index { get; set; }
    }
}
