/*
 * Finds the git working-copy root that encloses a path, together with its origin remote URL. Probe
 * walks upward looking for a ".git" entry, stopping at the bound or the filesystem root. A ".git"
 * directory is the root itself; a ".git" file is followed through its gitdir and commondir
 * pointers to the common repository. OriginOf scans a config file line by line for the origin URL.
 * Listed file-system and path errors from any of these steps yield null.
 */
namespace Zensavex.Application.Services.Automation.Setup;

public static class HistoryGitProbe
{
    /// <summary>
    /// Levels 0 through 8: the start directory plus up to eight ancestors.
    /// </summary>
    public const int MaxLevels = 8;
    /// <summary>
    /// ReadSmall reads at most this many characters, so longer pointer files are truncated.
    /// </summary>
    private const int MaxSmallFileChars = 4096;
    private const int MaxConfigLines = 2000;

    public static GitRootInfo? Probe(string path, string stopAt)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return null;
        try
        {
            var stop = string.IsNullOrWhiteSpace(stopAt)
                ? null
                : Path.TrimEndingDirectorySeparator(Path.GetFullPath(stopAt));

            var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // GetDirectoryName returns null above the filesystem root, which ends the walk through
            // the empty check.
            for (var level = 0; level <= MaxLevels && !string.IsNullOrEmpty(dir); level++, dir = Path.GetDirectoryName(dir)!)
            {
                // Checked before the marker, so the stop directory itself is never probed. With
                // stop "/home/u" and path "/home/u/src/app", "/home/u/src/app" and "/home/u/src"
                // are probed, then "/home/u" returns null.
                if (stop is not null && IsAtOrAbove(dir, stop)) return null;

                var marker = Path.Combine(dir, ".git");
                if (Directory.Exists(marker)) return new GitRootInfo(dir, OriginOf(marker));
                if (File.Exists(marker)) return FromGitFile(dir, marker);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // Also catches errors from FromGitFile and OriginOf, since they run inside this try;
            // exception types not listed propagate.
            return null;
        }

        return null;
    }

    /// <summary>
    /// A worktree: ".git" holds "gitdir: &lt;common&gt;/worktrees/&lt;name&gt;"; the "commondir" file (when present)
    /// points at the repository holding remotes and the working copy.
    /// </summary>
    private static GitRootInfo FromGitFile(string dir, string marker)
    {
        var text = ReadSmall(marker);
        var line = text?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("gitdir:", StringComparison.Ordinal));
        if (line is null) return new GitRootInfo(dir, null);

        var gitDir = line["gitdir:".Length..].Trim();
        if (gitDir.Length == 0) return new GitRootInfo(dir, null);
        // A relative gitdir is resolved against the directory holding the ".git" file.
        gitDir = Path.GetFullPath(Path.IsPathRooted(gitDir) ? gitDir : Path.Combine(dir, gitDir));

        var common = gitDir;
        // A relative commondir is resolved against gitDir; "../.." from
        // ".../repo/.git/worktrees/feature" gives ".../repo/.git", whose parent becomes the root.
        var commondir = ReadSmall(Path.Combine(gitDir, "commondir"))?.Trim();
        if (!string.IsNullOrEmpty(commondir))
            common = Path.GetFullPath(Path.IsPathRooted(commondir) ? commondir : Path.Combine(gitDir, commondir));

        // ".../repo/.git" → the working copy is the parent; a bare repo is its own root.
        common = Path.TrimEndingDirectorySeparator(common);
        var root = Path.GetFileName(common).Equals(".git", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(common) ?? common
            : common;

        return new GitRootInfo(root, OriginOf(common));
    }

    /// <summary>The remote.origin.url from a git directory's config, or null when absent.</summary>
    public static string? OriginOf(string gitDir)
    {
        var config = Path.Combine(gitDir, "config");
        if (!File.Exists(config)) return null;

        var inOrigin = false;
        var read = 0;
        foreach (var raw in File.ReadLines(config))
        {
            if (++read > MaxConfigLines) break;
            var line = raw.Trim();

            if (line.StartsWith('['))
            {
                // Spaces are removed before the case-insensitive comparison, so a header written
                // as [remote "origin"] matches.
                inOrigin = string.Equals(line.Replace(" ", "", StringComparison.Ordinal),
                    "[remote\"origin\"]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inOrigin) continue;

            var eq = line.IndexOf('=');
            // Skips lines with no '=' or with '=' first.
            if (eq <= 0) continue;
            if (!string.Equals(line[..eq].Trim(), "url", StringComparison.OrdinalIgnoreCase)) continue;

            var url = line[(eq + 1)..].Trim();
            // The first url key in the origin section decides the result; an empty value gives
            // null without scanning further.
            return url.Length == 0 ? null : url;
        }

        return null;
    }

    private static string? ReadSmall(string file)
    {
        if (!File.Exists(file)) return null;
        // Sharing read-write and delete lets the file be read while git holds it open.
        using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var r = new StreamReader(s);
        var buffer = new char[MaxSmallFileChars];
        var read = r.ReadBlock(buffer, 0, buffer.Length);
        return new string(buffer, 0, read);
    }

    /// <summary>
    /// True when dir equals stop or is an ancestor of it. The trailing-separator case covers a
    /// filesystem root such as "/", where dir already ends in a separator.
    /// </summary>
    private static bool IsAtOrAbove(string dir, string stop)
    {
        StringComparison cmp = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return string.Equals(dir, stop, cmp)
            || (stop.Length > dir.Length && stop.StartsWith(dir, cmp)
                && (stop[dir.Length] is '/' or '\\' || dir[^1] is '/' or '\\'));
    }
}
