/*
 * An entity type known by a namespaced id, with an index slot that the registry fills in.
 */
using System;
using Peltafen.Level.Abstractions.EntityRegistry;

namespace Peltafen.Level.Registry.Entities;

public class Entity : IEntity
{
    private readonly string _nameOnly;
    private readonly string _namespaceOnly;

    public Entity(string id)
    {
        Name = id;
        // The name is split only here, so assigning Name later leaves NameOnly and NamespaceOnly
        // unchanged.
        NamespaceParser.GetNameAndNamespace(Name, out _namespaceOnly, out _nameOnly);
    }

    public string Name { get; set; }
    public ReadOnlySpan<char> NameOnly => _nameOnly;

    public ReadOnlySpan<char> NamespaceOnly => _namespaceOnly;

    public int Index { get; set; }
}
