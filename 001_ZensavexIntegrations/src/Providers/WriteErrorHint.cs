namespace Zensavex.Integrations.Providers;

/// <summary>
/// Shared by the pull-request write paths that surface a stated failure reason and add a hint to it
/// the same way.
/// </summary>
internal static class WriteErrorHint
{
    /// <summary>
    /// <paramref name="reason"/> trimmed of whitespace, closed by <paramref name="hint"/> unless the
    /// stated reason is already punctuated. An empty reason yields the hint alone.
    /// </summary>
    internal static string Append(string reason, string hint)
    {
        var trimmed = reason.Trim();

        // A reason that is empty or all whitespace returns the hint alone, with no leading
        // separator.
        if (trimmed.Length == 0)
        {
            return hint;
        }

        // A terminal period, exclamation mark or question mark is kept as is. For example,
        // "Denied" with hint "Retry." gives "Denied. Retry.", while "Denied!" gives "Denied!
        // Retry."
        return trimmed[^1] is not ('.' or '!' or '?')
            ? trimmed + ". " + hint
            : trimmed + " " + hint;
    }
}
