/*
 * Maps null, empty and whitespace-only strings to null and returns every other string unchanged.
 */
namespace Peltafen.Common;

public static class StringExtensions
{
	//https://github.com/dotnet/runtime/issues/75260
	public static string? NullIfEmptyOrWhitespace(this string? a)
	{
		return string.IsNullOrWhiteSpace(a) ? null : a;
	}
}
