/*
 * Shuffles an array in place with a Fisher–Yates pass, swapping each position from the end with a
 * random index at or before it.
 */
using System;

namespace Peltafen.AvaloniaApp.Misc;

public static class RandomExtensions
{
    public static void Shuffle<T>(this Random rng, T[] array)
    {
        var n = array.Length;
        while (n > 1)
        {
            var k = rng.Next(n--);
            (array[n], array[k]) = (array[k], array[n]);
        }
    }
}
