/*
 * Wraps disposable items as weighted variants and keeps a weight total; disposing the collection
 * disposes each wrapped item.
 */
using System;
using System.Linq;

namespace Peltafen.Core.Isometric;

public class RandomVariants<T> : IDisposable where T : class, IDisposable
{
    public RandomVariants(params RandomVariant<T>[] variants)
    {
        Variants = variants;
        _totalWeight = Variants.Sum(x => x.Weight);
    }

    public RandomVariants(params T[] variants)
    {
        Variants = variants.Select(x => new RandomVariant<T>(x)).ToArray();
        // Each wrapped item gets the default weight 1, so the total equals the count; three items
        // give 3.
        _totalWeight = variants.Length;
    }

    public RandomVariant<T>[] Variants { get; }

    private readonly int _totalWeight;

    public void Dispose()
    {
        foreach (var variant in Variants)
        {
            variant.Dispose();
        }
    }
}

public class RandomVariant<T> : IDisposable where T : class, IDisposable
{
    public RandomVariant(T item, int weight = 1)
    {
        Item = item;
        Weight = weight;
    }

    public T Item { get; }
    public int Weight { get; }

    public void Dispose()
    {
        // A null item is skipped rather than throwing.
        Item?.Dispose();
    }
}
