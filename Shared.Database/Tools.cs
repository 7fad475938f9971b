using System.Buffers;
using System.Text;

namespace Shared.Tools;

public static class Conversion
{
    /// <summary>
    /// Decodes an MQTT payload as UTF-8 text.
    /// </summary>
    public static string ByteToString(this ReadOnlySequence<byte> payload)
    {
        return Encoding.UTF8.GetString(payload);
    }

    /// <summary>
    /// Bytes to gigabytes (1024³), rounded to two places.
    /// </summary>
    public static double BytesToGb(double bytes)
    {
        return Math.Round(bytes / (1024d * 1024d * 1024d), 2);
    }
}

public static class TimeCalc
{
    /// <summary>
    /// A span as days, hours, minutes and seconds, e.g. "2d 3h 4m 5s"; days are left out below one day.
    /// </summary>
    public static string GetPrettyTimespan(TimeSpan span)
    {
        string time = $"{span.Hours}h {span.Minutes}m {span.Seconds}s";
        return span.Days > 0 ? $"{span.Days}d {time}" : time;
    }
}
