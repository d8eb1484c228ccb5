/*
 * Tests a name against a search pattern, both taken as character spans so callers can pass slices
 * without building strings.
 */
namespace Peltafen.Core.Resolver;

public interface INameMatcher
{
    bool IsMatch(ReadOnlySpan<char> searchPattern, ReadOnlySpan<char> name);
}
