using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Where a read-only snapshot's repository lives. The snapshot lives inside the <c>.git</c> directory, across a minimal
/// work tree.
/// </summary>
public sealed record SnapshotRepoLocation(string GitDir, string WorkTree, bool WorkTreeCaseSensitive)
{
    /// <summary>The isolation branch every snapshot of every checkpoint shares.</summary>
    public const string BaselineBranch = "zensavex-baseline";

    /// <summary>The directory, inside the metadata tree, that isolates snapshot Git from user Git.</summary>
    public string IsolationDir => Path.Combine(GitDir, "zensavex");

    /// <summary>The pinned global configuration file.</summary>
    public string GlobalConfigFile => Path.Combine(IsolationDir, "global.gitconfig");

    /// <summary>The absolute private excludes file destination, outside the work tree.</summary>
    public string ExcludesFile => Path.Combine(IsolationDir, "excludes");

    /// <summary>The scratch directory holding the private index and temporary index swaps.</summary>
    public string ScratchDir => Path.Combine(IsolationDir, "scratch");

    /// <summary>The flat index checked out for the snapshot's baseline branch.</summary>
    public string BaselineIndexFile => Path.Combine(GitDir, "index");

    /// <summary>
    /// Rejects a location whose roots cannot form the metadata and work-tree split safely.
    /// </summary>
    public static void Validate(SnapshotRepoLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);

        // Relative and drive-relative paths are refused before GetFullPath runs, so no root is
        // ever resolved against the current directory.
        if (string.IsNullOrWhiteSpace(location.GitDir) || !Path.IsPathFullyQualified(location.GitDir))
            throw new ArgumentException("The snapshot's git directory must be an absolute path.", nameof(location));
        if (string.IsNullOrWhiteSpace(location.WorkTree) || !Path.IsPathFullyQualified(location.WorkTree))
            throw new ArgumentException("The snapshot's work tree must be an absolute path.", nameof(location));

        var gitDir = Comparable(location.GitDir);
        var workTree = Comparable(location.WorkTree);

        // Both directions are checked, and identical paths fail too, so neither root may hold the
        // other.
        if (IsSameOrUnder(gitDir, workTree) || IsSameOrUnder(workTree, gitDir))
            throw new ArgumentException(
                "The snapshot's git directory and its work tree must not contain each other.", nameof(location));

        // GetFullPath folds "." and ".." segments and the trim drops a trailing separator, so
        // "/w/a/../git/" and "/w/git" compare equal.
        static string Comparable(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        static bool IsSameOrUnder(string path, string root)
        {
            // Case is always ignored here, even when WorkTreeCaseSensitive is set, so "/W" and
            // "/w" count as the same directory and are rejected.
            if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)) return true;
            // The length test keeps the index into path[root.Length] in range.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || path.Length <= root.Length)
                return false;
            // A bare prefix match is not containment: "/w/git" starts with "/w/gi" but is not
            // under it, so the next character must be a separator. After trimming, only a
            // filesystem root such as "/" or "C:\" still ends in one.
            return Path.EndsInDirectorySeparator(root)
                || path[root.Length] == Path.DirectorySeparatorChar
                || path[root.Length] == Path.AltDirectorySeparatorChar;
        }
    }
}

/// <summary>The state of a snapshot repository, with its baseline commit when it has one.</summary>
public sealed record SnapshotRepoState(SnapshotRepoStateKind Kind, string? BaselineCommit);

/// <summary>User require/exclude rules translated to snapshot pathspec intersections and negative exclusions.</summary>
public sealed record SnapshotIsolationRules(
    IReadOnlyList<string> RepositoryRoots,
    IReadOnlyList<SnapshotExclusion> Exclusions)
{
    /// <summary>The no-rules value: the user's repository-declared boundaries alone.</summary>
    public static SnapshotIsolationRules None { get; } = new(
        Array.Empty<string>(), Array.Empty<SnapshotExclusion>());
}

/// <summary>One entry of a parsed snapshot tree.</summary>
public sealed record SnapshotTreeEntry(string Path, string Mode, string ObjectId, long? Size);

/// <summary>Workload counts for one tree: files and bytes.</summary>
public readonly record struct SnapshotWorkload(int Files, long Bytes);
