namespace Zensavex.Application.Services.Automation.Runs;

using System.Globalization;
using Zensavex.Application.Services.Automation.Format;

/// <summary>
/// Durations as the specification writes them — the only reader, so the schema's claim that a
/// value is one is true of every use of it.
/// </summary>
public static class RunDurations
{
    /// <summary>Ten years, which is no timeout a graph means to set.</summary>
    public static readonly TimeSpan Max = TimeSpan.FromDays(3650);

    /// <summary>
    /// Reads <c>30m</c> and the like, and <c>never</c>. A duration the schema would not match is
    /// not a duration, and is read as none rather than guessed at.
    /// </summary>
    public static bool TryParse(string? text, out TimeSpan? duration)
    {
        duration = null;
        // The grammar check comes first, so the parsing below assumes one count followed by one
        // unit letter.
        if (text is null || !WorkflowValueGrammar.IsDuration(text))
        {
            return false;
        }
        // "never" succeeds with a null duration, which callers read as no limit.
        if (string.Equals(text, "never", StringComparison.Ordinal))
        {
            // A duration of none.
            return true;
        }
        // NumberStyles.None rejects signs, spaces and separators, so the count is never negative.
        if (!long.TryParse(text.AsSpan(0, text.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var count))
        {
            return false;
        }
        var unit = text[^1] switch
        {
            's' => TimeSpan.FromSeconds(1),
            'm' => TimeSpan.FromMinutes(1),
            'h' => TimeSpan.FromHours(1),
            _ => TimeSpan.FromDays(1),
        };
        // A count beyond the ceiling would overflow rather than wait, so it is no duration.
        if (count > Max.Ticks / unit.Ticks)
        {
            return false;
        }
        duration = TimeSpan.FromTicks(count * unit.Ticks);
        return true;
    }
}
