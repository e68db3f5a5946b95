namespace Zensavex.Git;

/// <summary>
/// Returns only the tracked patterns, in the order they are listed; duplicates are kept.
/// </summary>
public static class LfsTrackParser
{
    /// <summary>
    /// Parses <c>git lfs track</c> output into pattern strings (with attribute columns stripped).
    /// </summary>
    /// <remarks>
    /// Format: <c>    *.png (.gitattributes)</c>. Blank line, header (<c>Listing tracked…</c>),
    /// and bracketed errors are ignored. Only indented tokens are patterns.
    /// </remarks>
    public static IReadOnlyList<string> Parse(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return [];
        }

        var list = new List<string>();
        foreach (var raw in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
            {
                continue;
            }

            // Indented lines are patterns; column-0 lines are headers/messages.
            if (line[0] != ' ' && line[0] != '\t')
            {
                continue;
            }

            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // Strip the " (attributes file)" suffix if present, keeping the bare pattern.
            var paren = trimmed.LastIndexOf('(');
            // paren > 0 keeps a pattern that is itself wrapped in parentheses, e.g. "(x)" stays
            // "(x)". A pattern that itself ends in ')' before the suffix loses only the last
            // group.
            if (paren > 0 && trimmed.EndsWith(')'))
            {
                trimmed = trimmed[..paren].Trim();
            }

            if (trimmed.Length > 0)
            {
                list.Add(trimmed);
            }
        }

        return list;
    }
}
