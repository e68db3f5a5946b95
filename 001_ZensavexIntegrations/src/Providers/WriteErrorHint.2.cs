namespace Zensavex.Integrations.Providers;

/// <summary>
/// Appends an actionable hint to a provider's reason when a write fails.
/// </summary>
internal static class WriteErrorHint
{
    /// <summary>
    /// Appends <paramref name="hint"/> to <paramref name="reason"/> — as one sentence.
    /// Blank or whitespace-only <paramref name="reason"/> yields exactly
    /// <paramref name="hint"/>, so a caller can always append onto the result without
    /// producing a leading space or a stray full stop.
    /// </summary>
    internal static string Append(string reason, string hint)
    {
        // Trimming first means trailing whitespace never hides closing punctuation; "Failed.  "
        // still ends in '.', so it gets a single space, not ". ".
        var trimmed = reason.Trim();
        if (trimmed.Length == 0)
        {
            // The hint is returned untouched, even if it is itself empty.
            return hint;
        }

        // A reason already ending in terminal punctuation (".", "!", "?") gets a space
        // before the hint; otherwise the separator is a forced ". ".
        return trimmed[^1] is '.' or '!' or '?' ? $"{trimmed} {hint}" : $"{trimmed}. {hint}";
    }
}
