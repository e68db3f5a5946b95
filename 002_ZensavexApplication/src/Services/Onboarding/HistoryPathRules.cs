using Zensavex.Application.Services.Onboarding;

namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// The shared rules the assistant history reader and the project-pick classifier both apply to
/// transcript paths. Internal because both are in this assembly, which holds the one definition.
/// </summary>
internal static class HistoryPathRules
{
    /// <summary>
    /// Claude Code files a mid-session worktree edit under the repository's
    /// <c>.claude/worktrees/&lt;name&gt;</c>. Strip that so the session counts toward the repository
    /// rather than posing as another folder of it.
    /// </summary>
    internal static string CollapseNestedWorktree(string path)
    {
        // Both separator spellings are tried because a log may have been written on either
        // platform, and the first marker found wins.
        foreach (string marker in new[] { "/.claude/worktrees/", "\\.claude\\worktrees\\" })
        {
            int index = path.IndexOf(marker, PathComparison);
            // Index zero is refused so a path that is nothing but the marker never collapses to an
            // empty string.
            if (index > 0)
                return path[..index];
        }

        return path;
    }

    /// <summary>
    /// Whether a session folder is the root itself or lies under it. Component-wise, so a sibling
    /// that merely shares a name prefix does not qualify.
    /// </summary>
    internal static bool IsWithin(string path, string root)
    {
        // An empty root would otherwise make every path count as inside it.
        if (root.Length == 0)
            return false;

        if (SamePath(path, root))
            return true;

        // The prefix test ignores separator style, but the boundary check reads the raw strings at
        // root.Length, so root "/a/b" accepts "/a/b/c" and rejects "/a/bc".
        return path.Length > root.Length
            && OneSeparator(path).StartsWith(OneSeparator(root), PathComparison)
            && (path[root.Length] is '/' or '\\' || root[^1] is '/' or '\\');
    }

    /// <summary>Whether two paths name the same folder, tolerating a trailing separator and no more.</summary>
    internal static bool SamePath(string a, string b) => Paths.Equals(OneSeparator(a), OneSeparator(b));

    /// <summary>One separator voice, so the same folder <em>spelled</em> two ways compares equal.</summary>
    internal static string OneSeparator(string path) => path.Replace('\\', '/');

    /// <summary>Trims white space and a trailing separator — and nothing else.</summary>
    internal static string Trim(string path)
    {
        string trimmed = path.Trim();
        // A lone "/" or single character is kept as is, so a filesystem root is never trimmed to
        // nothing.
        return trimmed.Length <= 1 ? trimmed : Path.TrimEndingDirectorySeparator(trimmed);
    }

    private static readonly StringComparer Paths = RepositoryHelpers.PathComparer;

    /// <summary>
    /// Case is ignored on Windows and macOS, whose default filesystems fold case, and respected
    /// elsewhere.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
}
