namespace Zensavex.Application.Services;

/// <summary>
/// Workspace folders under <c>&lt;repositories-root&gt;/&lt;repo-id&gt;/terminals/&lt;id&gt;</c>,
/// named with a random 8-hex slot <c>id</c> and paired with the branch <c>zensavex/terminal/&lt;id&gt;</c>.
/// Each repo's set lives under its own <c>repositories/&lt;repo-id&gt;/</c> folder, keyed by the
/// repository id.
/// </summary>
internal static class WorkspaceSlots
{
    internal const string TerminalsFolderName = "terminals";
    internal const string BranchPrefix = "zensavex/terminal/";
    internal const string SpeculativeSuffix = ".speculative";
    private const int GeneratedNameLength = 8;

    /// <summary>
    /// Slot path and branch for <paramref name="id"/> (a new random one when null). The slot's
    /// parent folder is created up front.
    /// </summary>
    internal static (string Path, string Branch) Allocate(
        string repositoriesRoot,
        Guid repositoryId,
        string? id = null)
    {
        var (path, branch) = PathFor(repositoriesRoot, repositoryId, id ?? NewId());
        // Only the parent terminals folder is created; the slot folder itself is left absent so
        // whatever populates it can create it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return (path, branch);
    }

    /// <summary>Absolute slot folder + the workspace's branch for the random slot <paramref name="id"/>.</summary>
    internal static (string Path, string Branch) PathFor(string repositoriesRoot, Guid repositoryId, string id)
    {
        // Rejecting anything but 8 lowercase hex characters keeps separators and ".." out of the
        // combined path and branch name.
        if (id is null || !IsGeneratedName(id))
            throw new ArgumentException("A workspace slot id is 8 lowercase hex characters.", nameof(id));
        return (
            Path.Combine(Path.Combine(repositoriesRoot, repositoryId.ToString(), TerminalsFolderName), id),
            BranchPrefix + id);
    }

    /// <summary>
    /// Reserves a fresh slot id with its folder not on disk. Retried, not assumed: a folder left
    /// behind under a colliding id would otherwise fail allocation outright.
    /// </summary>
    internal static (string Id, string Path, string Branch) Reserve(string repositoriesRoot, Guid repositoryId)
    {
        // Three attempts at 32 random bits each; a third collision in a row throws instead of
        // looping.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var id = NewId();
            var (path, branch) = PathFor(repositoriesRoot, repositoryId, id);
            // Both candidate folders must be provably absent first: a leaked speculative copy
            // from an interrupted run could otherwise collide with the very id we're about to use.
            if (IsProvenAbsent(path) && IsProvenAbsent(SidecarPathFor(path)))
                return (id, path, branch);
        }
        throw new InvalidOperationException("Zensavex couldn't find a free folder for the workspace. Try again.");
    }

    /// <summary>True only when the filesystem positively reports the name doesn't exist — any other
    /// outcome (existing entry, access trouble) counts as occupied, so allocation errs safe.</summary>
    internal static bool IsProvenAbsent(string path)
    {
        // GetAttributes succeeds for both files and directories, so any existing entry of either
        // kind counts as occupied.
        try { File.GetAttributes(path); return false; }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                        or NotSupportedException) { return false; }
    }

    /// <summary>
    /// First 8 hex digits of a "N"-format Guid, which is lowercase and so always passes
    /// IsGeneratedName.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..GeneratedNameLength];

    /// <summary>
    /// Speculative copy for a slot: a sibling folder next to the slot, never a child of it.
    /// </summary>
    internal static string SidecarPathFor(string slotPath) => slotPath + SpeculativeSuffix;

    /// <summary>
    /// Decomposes a slot folder path back into its repository id and slot <c>id</c> — the inverse
    /// of <see cref="Allocate"/>/<see cref="PathFor"/>. Lexical only: neither the repository
    /// nor the workspace need exist on disk.
    /// </summary>
    internal static bool TryParse(string repositoriesRoot, string path, out Guid folderRepositoryId, out string name)
    {
        folderRepositoryId = Guid.Empty;
        name = string.Empty;
        try
        {
            // Relative paths are refused because GetFullPath would resolve them against the
            // current directory.
            if (!Path.IsPathRooted(path) || !Path.IsPathRooted(repositoriesRoot)) return false;

            // Trailing separators are trimmed so that a path ending in a separator still yields
            // the slot name from GetFileName.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(repositoriesRoot));

            var leaf = Path.GetFileName(full);
            var terminals = Path.GetDirectoryName(full);
            // The leaf itself is not checked with IsGeneratedName, so any folder name under a
            // terminals folder parses.
            if (string.IsNullOrEmpty(leaf)
                || terminals is null
                || !RepositoryHelpers.PathComparer.Equals(Path.GetFileName(terminals), TerminalsFolderName))
            {
                return false;
            }

            // The `terminals` folder must sit in a repository-id folder directly under the root.
            var repositoryFolder = Path.GetDirectoryName(terminals);
            var parent = repositoryFolder is null ? null : Path.GetDirectoryName(repositoryFolder);
            if (parent is null
                || !RepositoryHelpers.PathComparer.Equals(Path.TrimEndingDirectorySeparator(parent), root)
                || !Guid.TryParseExact(Path.GetFileName(repositoryFolder), "D", out folderRepositoryId))
            {
                return false;
            }

            name = leaf;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ownership check for a slot about to be removed: the path must parse as a slot under
    /// <paramref name="repositoriesRoot"/>, and neither its <c>terminals</c> folder nor its repository
    /// folder may be a reparse point. A path that can't be checked counts as not owned.
    /// </summary>
    internal static bool IsOwnedSlot(string repositoriesRoot, string path)
    {
        // The lexical check runs first, so the filesystem is only queried for paths shaped like a
        // slot.
        if (!TryParse(repositoriesRoot, path, out _, out _)) return false;
        try
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // The slot's parent (`terminals/`) and grandparent (`repositories/<repo-id>/`): either
            // being a reparse point means the target isn't purely Zensavex-owned.
            var terminals = Path.GetDirectoryName(full);
            // The slot folder itself is not checked; only terminals and the repository-id folder
            // are, and a missing folder makes GetAttributes throw, which counts as not owned.
            return !IsReparsePoint(terminals)
                && !IsReparsePoint(Path.GetDirectoryName(terminals!));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    internal static bool IsGeneratedName(string name)
        => name is { Length: GeneratedNameLength } && name.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static bool IsReparsePoint(string path)
        => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
