/*
 * Formats elapsed time as hours:minutes:seconds with invariant digits, clamping negative input to
 * zero.
 */
namespace AppTunnel.Core;

public static class SessionDurationFormatter
{
    public static string Format(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Total hours are not capped at 24, so 26h 5m 3s prints 26:05:03.
        var hours = (int)elapsed.TotalHours;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}");
    }

    public static string Format(long elapsedMilliseconds)
    {
        return Format(TimeSpan.FromMilliseconds(Math.Max(0, elapsedMilliseconds)));
    }
}
