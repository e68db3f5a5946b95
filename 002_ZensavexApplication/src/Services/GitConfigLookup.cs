namespace Zensavex.Application.Services;

/// <summary>
/// Resolves a single config value from a key-sorted <c>(key, value)</c> listing, in the same
/// order Git applies config files: system → global → local, with later entries overriding
/// earlier ones. Matching is case-insensitive, as Git config keys are.
/// </summary>
internal static class GitConfigLookup
{
    /// <summary>
    /// The effective value of <paramref name="key"/> (its last occurrence), or <c>null</c>
    /// when unset or blank.
    /// </summary>
    public static string? LastValue(
        IReadOnlyList<(string Key, string Value)> entries, string key)
    {
        string? value = null;
        // Every match overwrites the previous one, so the result is the last occurrence; no early
        // exit is taken.
        foreach (var (k, v) in entries)
        {
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                value = v;
        }

        // Whitespace-only values are treated as unset, the same as a missing key.
        value = value?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
