using System.Security;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// <para>
/// Climbs from a session's recorded directory to the repository the work was done in, reading the filesystem directly.
/// </para>
/// <para>
/// Bounded (<see cref="MaxLevels"/>) and exception-safe. <c>.git</c> may be a file — a submodule's, or a linked worktree's — and where it is, the repository's own recorded
/// <c>remote.origin.url</c> is read too. Nothing here talks to the network or runs <c>git</c>.
/// </para>
/// </summary>
public static class HistoryGitProbe
{
    /// <summary>
    /// How far up a session's path is climbed; the bound stops an unusual filesystem from walking away with the process.
    /// </summary>
    public const int MaxLevels = 8;

    /// <summary>
    /// The biggest <c>.git</c> file read for a <c>gitdir:</c> pointer. The real ones are a short line; the bound is so a file that is not one costs nothing to refuse.
    /// </summary>
    private const int MaxSmallFileChars = 4096;

    /// <summary><c>.git/config</c> is small in practice (kilobytes); the cap is against a runaway write, not a real file.</summary>
    private const int MaxConfigLines = 2_000;

    /// <summary>The repository root that <paramref name="path"/> lies in, with its origin URL.</summary>
    /// <param name="stopAt">
    /// The folder to stop at. The stop applies to the start too — a path <i>at</i> it or above it resolves to nothing, so loose files with no
    /// <c>.git</c> above them are not read as projects.
    /// </param>
    /// <returns>The root and its origin URL, or null when no repository is found within <see cref="MaxLevels"/> or within <paramref name="stopAt"/>.</returns>
    /// <remarks>
    /// Never throws for an unreadable path. A path that does not exist, is not absolute, names a drive with no media, or is denied all come back null.
    /// </remarks>
    public static GitRootInfo? Probe(string? path, string? stopAt)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            return null;

        try
        {
            var stop = string.IsNullOrWhiteSpace(stopAt) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(stopAt));
            string? dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

            // Level 0 is the start directory itself, so up to MaxLevels + 1 directories are
            // checked; the loop also ends at the filesystem root, where GetDirectoryName returns
            // null.
            for (var level = 0; level <= MaxLevels && !string.IsNullOrEmpty(dir); level++, dir = Path.GetDirectoryName(dir))
            {
                // Checked before the marker, so a .git in the stop folder or above it is never
                // taken.
                if (stop is not null && IsAtOrAbove(dir, stop))
                    return null;

                var marker = Path.Combine(dir, ".git");

                // A .git directory wins over a .git file; only one of the two can exist at the
                // same path.
                if (Directory.Exists(marker))
                    return new GitRootInfo(dir, OriginOf(marker));

                if (File.Exists(marker))
                    return FromGitFile(dir, marker);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// <c>.git</c> at <paramref name="dir"/> was a file: it points at where the history lives — the submodule's
    /// own directory under the parent's, or a linked worktree's under the main clone — and that place's recorded <c>origin</c> is read.
    /// </summary>
    private static GitRootInfo FromGitFile(string dir, string marker)
    {
        var first = ReadSmall(marker)?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("gitdir:", StringComparison.Ordinal));

        if (first is null)
            return new GitRootInfo(dir, null);

        // Seven is the length of "gitdir:", so the slice is what follows the prefix.
        var target = first[7..].Trim();

        if (target.Length == 0)
            return new GitRootInfo(dir, null);

        // A relative gitdir is resolved against the folder holding the .git file, not the
        // process's current directory.
        target = Path.GetFullPath(Path.IsPathRooted(target) ? target : Path.Combine(dir, target));

        // A linked worktree's `.git/worktrees/<name>` names its main clone's `.git` directory in `commondir`; the shared history lives there.
        var history = target;
        var common = ReadSmall(Path.Combine(target, "commondir"))?.Trim();

        // A relative commondir is resolved against the worktree's history folder, the place it was
        // read from.
        if (common is { Length: > 0 })
            history = Path.GetFullPath(Path.IsPathRooted(common) ? common : Path.Combine(target, common));

        history = Path.TrimEndingDirectorySeparator(history);

        var origin = OriginOf(history);

        // When the history directory is named `.git` the repository root is one level above it; otherwise the history directory itself is taken.
        var root = string.Equals(Path.GetFileName(history), ".git", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(history) ?? history
            : history;

        return new GitRootInfo(root, origin);
    }

    /// <summary>
    /// The <c>url =</c> under <c>[remote "origin"]</c> in a repository's <c>config</c>, or null when there is none — a bare checkout, or one with no remote at all.
    /// </summary>
    /// <remarks>
    /// Line-scanned rather than parsed as git config, and bounded to <see cref="MaxConfigLines"/>.
    /// </remarks>
    public static string? OriginOf(string gitDir)
    {
        var config = Path.Combine(gitDir, "config");

        if (!File.Exists(config))
            return null;

        var inOrigin = false;
        var seen = 0;

        foreach (var raw in File.ReadLines(config))
        {
            // Lines past the cap are not read, so an origin section lying beyond them is reported
            // as none.
            if (++seen > MaxConfigLines)
                break;

            var line = raw.Trim();

            if (line.StartsWith('['))
            {
                // Spaces are removed before the comparison, so [remote "origin"] and
                // [remote"origin"] both match; any other header ends the section.
                inOrigin = string.Equals(line.Replace(" ", "", StringComparison.Ordinal), "[remote\"origin\"]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inOrigin)
                continue;

            var eq = line.IndexOf('=');

            // A line whose equals sign is first, or that has none, is not a key and is skipped.
            if (eq <= 0 || !string.Equals(line[..eq].Trim(), "url", StringComparison.OrdinalIgnoreCase))
                continue;

            // The first `url` under the section is the answer; `pushurl` is a different key and is skipped by the comparison above.
            var value = line[(eq + 1)..].Trim();

            // An empty url value reads as no origin rather than an empty string.
            return value.Length > 0 ? value : null;
        }

        return null;
    }

    private static string? ReadSmall(string file)
    {
        if (!File.Exists(file))
            return null;

        // `FileShare.ReadWrite|Delete`: a worktree can be removed while this reads it.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));

        var buffer = new char[MaxSmallFileChars];
        // Reads at most MaxSmallFileChars characters; anything after that is ignored.
        var read = reader.ReadBlock(buffer, 0, buffer.Length);

        return new string(buffer, 0, read);
    }

    /// <summary>Whether <paramref name="dir"/> is <paramref name="stop"/> or an ancestor of it — segment-wise, so <c>/mnt/data/srcfoo</c> is not "at" <c>/mnt/data/src</c>.</summary>
    private static bool IsAtOrAbove(string dir, string stop)
    {
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        return string.Equals(dir, stop, comparison)
            || (stop.Length > dir.Length && stop.StartsWith(dir, comparison) && (stop[dir.Length] is '/' or '\\' || dir[^1] is '/' or '\\'));
    }
}
