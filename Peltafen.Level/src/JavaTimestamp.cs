/*
 * Converts between epoch milliseconds and DateTime. Reads return local time, and writes convert to
 * UTC first, so an Unspecified kind counts as local and fractional milliseconds are truncated.
 */
namespace Peltafen.Level;

public static class JavaTimestamp
{
    public static DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static DateTime ConvertToDateTime(long javaTimestamp)
    {
        var dt = Epoch.AddMilliseconds(javaTimestamp);
        return dt.ToLocalTime();
    }

    public static long ConvertToJavaTimestamp(DateTime timestamp)
    {
        TimeSpan elapsedTime = timestamp.ToUniversalTime() - Epoch;
        return (long)elapsedTime.TotalMilliseconds;
    }
}
