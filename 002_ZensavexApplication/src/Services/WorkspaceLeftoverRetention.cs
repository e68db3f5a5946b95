using System.Globalization;

namespace Zensavex.Application.Services;

/// <summary>
/// How old a leftover workspace must be before the sweep may delete it.
/// </summary>
public static class WorkspaceLeftoverRetention
{
    public const int DefaultDays = 14;
    public const int MinDays = 1;
    /// <summary>
    /// Example: a stored "0" becomes 1 and "1000" becomes 365; "abc" or null gives 14.
    /// </summary>
    public const int MaxDays = 365;

    /// <summary>
    /// A missing or unparsable value means the default; anything else is clamped to the allowed range.
    /// </summary>
    public static int ParseDays(string? stored) =>
        int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
            ? ClampDays(days)
            : DefaultDays;

    /// <summary>Keeps a day count within the allowed range.</summary>
    public static int ClampDays(int days) => Math.Clamp(days, MinDays, MaxDays);

    /// <summary>The canonical stored form of the value.</summary>
    public static string FormatDays(int days) => days.ToString(CultureInfo.InvariantCulture);
}
