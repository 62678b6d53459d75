/*
 * Converts UTC DateTimes to the local zone of the given TimeProvider, or the system one, and
 * formats them with the invariant culture; also formats a remaining TimeSpan as minutes and
 * seconds.
 */
using System.Globalization;

namespace Zenmerix.Desktop.UI.Kit;

/// <summary>Renders UTC values in the caller's local timezone.</summary>
public static class LocalTime
{
    public static DateTime ToLocal(DateTime utc, TimeProvider? time = null)
    {
        var tz = (time ?? TimeProvider.System).LocalTimeZone;
        return TimeZoneInfo.ConvertTimeFromUtc(
            utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz);
    }

    public static string Time(DateTime utc, TimeProvider? time = null) =>
        ToLocal(utc, time).ToString("HH:mm", CultureInfo.InvariantCulture);

    public static string DateTimeText(DateTime utc, TimeProvider? time = null) =>
        ToLocal(utc, time).ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>MM:SS countdown, clamped at zero.</summary>
    public static string Countdown(TimeSpan remaining)
    {
        // Rounds up to whole seconds: 61.2 s gives 62 and then "01:02", while negative time gives
        // "00:00". Minutes are not capped, so 6000 s gives "100:00".
        var total = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        return string.Create(CultureInfo.InvariantCulture, $"{total / 60:00}:{total % 60:00}");
    }
}
