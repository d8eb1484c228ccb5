/*
 * Appends a sequence to any IList, using List<T>.AddRange when possible and otherwise adding items
 * one by one.
 */
namespace Peltafen.Common;

public static class ListExtensions
{
	public static void AddRange<T>(this IList<T> list, IEnumerable<T> collection)
	{
		if (collection == null)
		{
			throw new ArgumentNullException(nameof(collection));
		}

		if (list is List<T> l)
		{
			l.AddRange(collection);
			return;
		}

		foreach (var i in collection)
			list.Add(i);
	}
}
