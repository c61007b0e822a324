/*
 * Turns a remaining-time span into a short invariant-culture label in seconds, minutes, or hours
 * and minutes, always rounding up so the estimate never undershoots.
 */
using System.Globalization;

namespace Launcher.Core;

/// <summary>
/// Human-readable remaining-time for download progress. Refuses to emit a "no-sense" 0s
/// estimate: it rounds to 5s granularity, clamping the floor to 5s below 1 minute.
/// </summary>
public static class TimeLeftFormatter
{
    public static string Format(TimeSpan timeLeft)
    {
        var seconds = Math.Max(0, Math.Ceiling(timeLeft.TotalSeconds));
        if (seconds < 60)
        {
            // 57.2 s becomes 58, then 60, and is shown as "1 min".
            var rounded = Math.Max(5, Math.Ceiling(seconds / 5.0) * 5.0);
            return rounded >= 60 ? "1 min" : string.Create(CultureInfo.InvariantCulture, $"{rounded:0} s");
        }

        // 61 s gives 2 min, and 3601 s gives 61 min, shown as "1 h 01 min".
        var totalMinutes = (long)Math.Ceiling(seconds / 60);
        return totalMinutes >= 60
            ? string.Create(CultureInfo.InvariantCulture, $"{totalMinutes / 60} h {totalMinutes % 60:00} min")
            : string.Create(CultureInfo.InvariantCulture, $"{totalMinutes} min");
    }
}
