namespace Zensavex.Application.Services;

/// <summary>
/// Allocates the <c>&lt;reposRoot&gt;/&lt;repoId&gt;/terminals/&lt;uuid&gt;</c> slots handed out by
/// the "New workspace" flow.
/// </summary>
internal static class WorkspaceSlots
{
    internal const string TerminalsFolderName = "terminals";

    /// <summary>
    /// Prefix of the generated branch names, under the <c>zensavex/</c> namespace.
    /// </summary>
    internal const string BranchPrefix = "zensavex/terminal/";

    /// <summary>
    /// Suffix of the resume sidecar that sits <b>next to</b> a worktree folder
    /// (<c>&lt;slot&gt;.speculative</c>).
    /// </summary>
    internal const string SpeculativeSuffix = ".speculative";

    private const int GeneratedNameLength = 8;

    /// <summary>
    /// Picks a fresh <c>(path, branch)</c> pair from a random 8-character name and makes sure the
    /// <c>terminals</c> folder exists.
    /// </summary>
    internal static (string Path, string BranchName) Allocate(string repositoriesRoot, Guid repositoryId)
    {
        // The first 8 hex characters of a fresh GUID, lowercase because the "N" format is, e.g.
        // "3f9a0c1e"; the branch becomes "zensavex/terminal/3f9a0c1e".
        var name = Guid.NewGuid().ToString("N")[..GeneratedNameLength];
        var folder = Path.Combine(repositoriesRoot, repositoryId.ToString(), TerminalsFolderName);
        // Only the terminals folder is created; the slot folder itself is left for the worktree
        // creation to make.
        Directory.CreateDirectory(folder);
        return (Path.Combine(folder, name), BranchPrefix + name);
    }

    /// <summary>
    /// The resume sidecar that lives next to a slot folder.
    /// </summary>
    internal static string SidecarPathFor(string slotPath) => slotPath + SpeculativeSuffix;

    /// <summary>
    /// Successful only for a structurally valid slot path. Callers that delete lexically discovered
    /// entries must also verify that the resolved parents are not reparse points immediately
    /// before mutating the filesystem.
    /// </summary>
    internal static bool TryParse(
        string repositoriesRoot,
        string path,
        out Guid folderRepositoryId,
        out string name)
    {
        folderRepositoryId = Guid.Empty;
        name = string.Empty;
        try
        {
            // Relative paths are refused up front so GetFullPath cannot resolve them against the
            // current directory.
            if (!Path.IsPathRooted(path) || !Path.IsPathRooted(repositoriesRoot)) return false;

            // Trailing separators are trimmed so a path ending in a slash still yields the slot
            // name from GetFileName.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(repositoriesRoot));
            var slot = Path.GetFileName(full);
            var terminalsDir = Path.GetDirectoryName(full);
            // The parent of the slot must be named "terminals", compared with the platform path
            // comparer.
            if (string.IsNullOrEmpty(slot) || terminalsDir is null
                || !RepositoryHelpers.PathComparer.Equals(Path.GetFileName(terminalsDir), TerminalsFolderName))
            {
                return false;
            }

            var folderDir = Path.GetDirectoryName(terminalsDir);
            var reposRootDir = folderDir is null ? null : Path.GetDirectoryName(folderDir);
            // The folder above terminals must be a GUID in "D" format (hyphenated) and its own
            // parent must be the repositories root itself, so deeper or shallower nesting is
            // refused.
            if (reposRootDir is null
                || !RepositoryHelpers.PathComparer.Equals(Path.TrimEndingDirectorySeparator(reposRootDir), root)
                || !Guid.TryParseExact(Path.GetFileName(folderDir), "D", out folderRepositoryId))
            {
                return false;
            }

            name = slot;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                       or PathTooLongException)
        {
            // A path that `Path.GetFullPath` cannot normalise is simply not one of ours and gets refused.
            return false;
        }
    }

    /// <summary>
    /// Whether an *exact* path is a real workspace slot: under <c>&lt;root&gt;/&lt;repoGuid&gt;/
    /// terminals/&lt;name&gt;</c>, with every component shape right, <b>and</b> with no reparse
    /// point on its <c>terminals</c> dir or the repository folder above it.
    /// </summary>
    internal static bool IsOwnedSlot(string repositoriesRoot, string path)
    {
        // Shape is checked lexically first; only a well-formed path gets the filesystem checks
        // below.
        if (!TryParse(repositoriesRoot, path, out _, out _)) return false;
        try
        {
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var terminals = Path.GetDirectoryName(normalized);
            // Both the terminals folder and the repository folder above it must be real
            // directories, so a link cannot redirect a delete outside the root.
            return !IsReparsePoint(terminals!) && !IsReparsePoint(Path.GetDirectoryName(terminals)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A path the filesystem cannot stat is not a verifiable slot — refuse rather than guess.
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="name"/> has the 8-character lowercase-hex shape of a generated
    /// slot. Lowercase because <see cref="Guid.NewGuid"/>'s <c>N</c> format is.
    /// </summary>
    internal static bool IsGeneratedName(string name) =>
        name.Length == GeneratedNameLength
        && name.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Throws if the path cannot be stat'ed; callers catch that.
    /// </summary>
    internal static bool IsReparsePoint(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
