namespace Zensavex.App.Services.Skills;

/// <summary>
/// Keeps a file path inside one skill folder: a lexical check that a relative path stays under the
/// folder, and a walk that finds a link at the file itself or at any folder between the root and it.
/// </summary>
internal static class SkillPathContainment
{
    /// <summary>Where a link sits on the way from the skill root to a file.</summary>
    public enum LinkPosition
    {
        /// <summary>No link between the root and the file.</summary>
        None,

        /// <summary>The file itself is a link.</summary>
        Leaf,

        /// <summary>A folder between the root and the file is a link.</summary>
        Ancestor,
    }

    /// <summary>
    /// Resolves <paramref name="relativePath"/> against the skill folder (with the folder's own links
    /// resolved) without touching the file: false when the path is empty, rooted, or leaves the folder.
    /// </summary>
    public static bool TryResolveLexically(string skillDirectory, string relativePath, out string root, out string fullPath)
    {
        root = string.Empty;
        fullPath = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(skillDirectory) || string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
            {
                return false;
            }

            var resolvedRoot = SkillPaths.Canonicalize(skillDirectory);
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(resolvedRoot, relativePath)));
            if (!SkillPaths.IsUnder(full, resolvedRoot) || SkillPaths.Comparer.Equals(full, resolvedRoot))
            {
                return false;
            }

            root = resolvedRoot;
            fullPath = full;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks from <paramref name="root"/> (exclusive) down to <paramref name="fullPath"/> and says
    /// where the first link is. A path outside the root counts as a link above the file.
    /// </summary>
    public static LinkPosition FindLink(string root, string fullPath)
    {
        if (!SkillPaths.IsUnder(fullPath, root))
        {
            return LinkPosition.Ancestor;
        }

        var relative = Path.GetRelativePath(root, fullPath);
        var parts = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        for (var i = 0; i < parts.Length; i++)
        {
            current = Path.Combine(current, parts[i]);
            if (IsLink(current))
            {
                return i == parts.Length - 1 ? LinkPosition.Leaf : LinkPosition.Ancestor;
            }
        }

        return LinkPosition.None;
    }

    /// <summary>Whether the entry itself is a link (a symbolic link or other reparse point), dangling or not.</summary>
    public static bool IsLink(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.LinkTarget is not null
                   || (info.Exists || Directory.Exists(path)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
