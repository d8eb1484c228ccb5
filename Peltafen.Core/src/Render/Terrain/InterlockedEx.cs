/*
 * Lock-free conditional updates of an int. Each reads the value, tests it, then compare-exchanges,
 * and retries if another thread changed the value in between. Each returns true only when it
 * wrote.
 */
using System.Threading;

namespace Peltafen.Core.Render.Terrain;

public static class InterlockedEx
{
    /// <summary>
    /// Writes newValue only while the current value is below comparison. Example: location 10 and
    /// comparison 12 writes; location 12 returns false.
    /// </summary>
    public static bool InterlockedExchangeIfGreaterThan(ref int location, int comparison, int newValue)
    {
        int initialValue;

        do
        {
            initialValue = location;
            if (initialValue >= comparison) return false;
        }
        while (Interlocked.CompareExchange(ref location, newValue, initialValue) != initialValue);

        return true;
    }

    /// <summary>
    /// Mirror case: writes only while the current value is above comparison, which keeps a running
    /// minimum when both arguments match.
    /// </summary>
    public static bool InterlockedExchangeIfLessThan(ref int location, int comparison, int newValue)
    {
        int initialValue;

        do
        {
            initialValue = location;
            if (initialValue <= comparison) return false;
        }
        while (Interlocked.CompareExchange(ref location, newValue, initialValue) != initialValue);

        return true;
    }
}
