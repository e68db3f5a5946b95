namespace Zensavex.Application.Services;

/// <summary>
/// Containment rules for matching an agent's reported working directory (<c>cwd</c>) to a tracked
/// Zensavex workspace path.
/// </summary>
/// <remarks>
/// The longest tracked folder path that contains or equals the working directory wins, so a tool
/// run from a subdirectory still attributes.
/// </remarks>
public static class WorkspacePathMatcher
{
    /// <summary>Windows paths are case-insensitive; other platforms are exact.</summary>
    public static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Forward slashes, no trailing slash — the normalization the containment rule assumes on
    /// both sides.
    /// </summary>
    public static string Normalize(string path) => path.Replace('\\', '/').TrimEnd('/');

    /// <summary>
    /// Whether an already-normalized working directory lies inside (or is) a candidate folder.
    /// A blank candidate never matches — the empty path would otherwise swallow every working
    /// directory.
    /// </summary>
    public static bool IsWithin(string normalizedChild, string candidateParent)
    {
        var parent = Normalize(candidateParent);
        // Normalize turns "/" into empty as well, so a root-only candidate never matches either.
        if (parent.Length == 0) return false;
        if (normalizedChild.Equals(parent, PathComparison)) return true;
        // The appended slash stops "/repo/ab" from counting as inside "/repo/a".
        return normalizedChild.StartsWith(parent + "/", PathComparison);
    }

    /// <summary>
    /// The candidate whose path contains <paramref name="cwd"/> with the longest matching path
    /// (most specific), or default when none does.
    /// </summary>
    public static T? BestMatch<T>(string cwd, IEnumerable<T> candidates, Func<T, string?> pathOf)
    {
        if (string.IsNullOrWhiteSpace(cwd)) return default;

        var normalized = Normalize(cwd);
        T? best = default;
        // Starts below zero so even a zero-length path could win, though IsWithin already rejects
        // those.
        var bestLength = -1;

        foreach (var candidate in candidates)
        {
            var path = pathOf(candidate);
            if (path is null || !IsWithin(normalized, path)) continue;
            // The raw, unnormalized length is compared, so a trailing slash adds one; ties keep
            // the earlier candidate.
            if (path.Length <= bestLength) continue;

            best = candidate;
            bestLength = path.Length;
        }

        return best;
    }
}
