/*
 * A block tag: a read-only name paired with a target string.
 */
namespace Peltafen.Level.Abstractions.Tags;

public interface IBlockTag
{
    string Name { get; }
    string Target { get; }
}
