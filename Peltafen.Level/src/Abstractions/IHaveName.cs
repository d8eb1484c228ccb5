/*
 * Named item exposing the full name, plus its name and namespace parts as spans.
 */
namespace Peltafen.Level.Abstractions;

public interface IHaveName
{
    string Name { get; }

    ReadOnlySpan<char> NameOnly { get; }

    ReadOnlySpan<char> NamespaceOnly { get; }
}
