using System;
using System.Globalization;

namespace Zensavex.App.Services;

/// <summary>
/// Parsing and range rules for the Health settings. Pure: the settings pane owns the controls,
/// this owns what a stored value is allowed to be.
/// </summary>
internal static class HealthDurations
{
    internal const int DefaultWorkMinutes = 50;
    internal const int MinWorkMinutes = 1;
    internal const int MaxWorkMinutes = 240;

    internal const int DefaultBreakMinutes = 10;
    internal const int MinBreakMinutes = 1;
    internal const int MaxBreakMinutes = 60;

    /// <summary>
    /// Unparsable text gives the default; out-of-range numbers are clamped, so "0" gives 1 and
    /// "999" gives 240.
    /// </summary>
    internal static int ParseWork(string stored) => Parse(stored, DefaultWorkMinutes, MinWorkMinutes, MaxWorkMinutes);

    internal static int ParseBreak(string stored) => Parse(stored, DefaultBreakMinutes, MinBreakMinutes, MaxBreakMinutes);

    internal static int ClampWork(int minutes) => Math.Clamp(minutes, MinWorkMinutes, MaxWorkMinutes);

    internal static int ClampBreak(int minutes) => Math.Clamp(minutes, MinBreakMinutes, MaxBreakMinutes);

    /// <summary>The stored form of a minute count.</summary>
    internal static string Format(int minutes) => minutes.ToString(CultureInfo.InvariantCulture);

    /// <summary>A remaining span as `M:SS`, minutes unpadded.</summary>
    internal static string FormatCountdown(TimeSpan remaining)
    {
        // Negative spans show as 0:00, never with a minus sign.
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }
        // Minutes can pass 59: 75 minutes 5 seconds shows "75:05".
        return string.Create(CultureInfo.InvariantCulture, $"{(int)remaining.TotalMinutes}:{remaining.Seconds:00}");
    }

    /// <summary>
    /// Invariant culture keeps the stored value readable under any locale.
    /// </summary>
    private static int Parse(string stored, int fallback, int min, int max) =>
        int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? Math.Clamp(value, min, max)
            : fallback;
}
