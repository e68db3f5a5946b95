using System.Globalization;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Compact, human-readable durations for the Agent Inbox (the locked copy:
/// "done 10m ago · until 16:00 · intervened 2m ago · 17m running"). Relative times read in the
/// reader's local clock; a snooze resurfaces at the END of that local DAY, so absolute times
/// anchor on the local date ("until 16:00" same-day, weekday within the week, else date) — never
/// the server's clock (AD-4 / LEARNING-09).
/// </summary>
internal static class InboxFormat
{
    /// <summary>How long ago an UTC instant was — always a past participle's object, so the
    /// caller writes the verb ("done", "intervened") and this supplies the span.</summary>
    internal static string Ago(DateTime utc)
    {
        // Clamped to zero, so a future instant (clock skew) reads "just now" rather than a
        // negative span.
        var delta = Delta(utc);
        if (delta.TotalMinutes < 1) return "just now";
        // Truncates rather than rounds: 59.9 minutes gives "59m ago", and 90 minutes gives "1h
        // ago".
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        return $"{(int)delta.TotalDays}d ago";
    }

    /// <summary>Abbreviated elapsed time for the working pill ("17m") — the same thinking
    /// beats the roster's idle timer, minus freshness.</summary>
    internal static string Short(DateTime utc)
    {
        var delta = Delta(utc);
        if (delta.TotalMinutes < 1) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h";
        return $"{(int)delta.TotalDays}d";
    }

    /// <summary>When a Snoozed item resurfaces — the snoozed-section exemption (AD-11) read
    /// back to the user, so they can plan around it.</summary>
    internal static string Until(DateTime utc)
    {
        // Compared by local date, so a time later today shows only the clock, and a past instant
        // also falls under "HH:mm".
        var local = utc.ToLocalTime();
        var today = DateTime.Now.Date;
        // Example: six days ahead gives "ddd HH:mm", seven or more gives "d MMM" with no time of
        // day.
        var pattern = local.Date <= today ? "HH:mm"
            : local.Date < today.AddDays(7) ? "ddd HH:mm"
            : "d MMM";
        // Invariant culture keeps English day and month abbreviations whatever the user's locale.
        return "until " + local.ToString(pattern, CultureInfo.InvariantCulture);
    }

    /// <summary>The full absolute resurface time for tooltips and accessible names — the
    /// user-facing rendering of the buried-server-contract caution (a snoozed item IS the
    /// underreporter; its clock must be readable).</summary>
    internal static string UntilLong(DateTime utc)
        => utc.ToLocalTime().ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Shared by Ago and Short so both clamp the same way and agree on the span.
    /// </summary>
    private static TimeSpan Delta(DateTime utc)
    {
        var d = DateTime.UtcNow - utc;
        return d < TimeSpan.Zero ? TimeSpan.Zero : d;
    }
}
