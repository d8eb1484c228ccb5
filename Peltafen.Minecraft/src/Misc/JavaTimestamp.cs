/*
 * Converts between Java millisecond Unix timestamps and DateTime values.
 */
namespace Peltafen.Minecraft.Misc;

public static class JavaTimestamp
{
    public static DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static DateTime ConvertToDateTime(long javaTimestamp)
    {
        return Epoch.Add(new TimeSpan(javaTimestamp * TimeSpan.TicksPerMillisecond)).ToLocalTime();
    }

    public static long ConvertToJavaTimestamp(DateTime timestamp)
    {
        // The cast drops fractional milliseconds.
        return (long)(timestamp.ToUniversalTime() - Epoch).TotalMilliseconds;
    }
}
