namespace Zensavex.Application.Services;

/// <summary>
/// Case-insensitive git config lookup: last value for a key wins (matches git behavior).
/// </summary>
internal static class GitConfigLookup
{
    /// <summary>
    /// Keys compare ordinal-ignore-case; a later entry overrides an earlier one, and a value that
    /// trims to empty returns null.
    /// </summary>
    public static string? LastValue(IReadOnlyList<(string Key, string Value)> entries, string key)
    {
        string? last = null;
        foreach (var (k, v) in entries)
        {
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                last = v;
        }

        last = last?.Trim();
        return string.IsNullOrEmpty(last) ? null : last;
    }
}
