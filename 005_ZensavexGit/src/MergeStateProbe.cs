using System.Diagnostics.CodeAnalysis;
using Zensavex.Domain.Enums;

namespace Zensavex.Git;

/// <summary>
/// Detects whether the worktree is mid-flight for conflict resolution.
/// </summary>
/// <remarks>
/// Reads the marker files Git leaves in its directory while a rebase, merge, cherry-pick or
/// revert is in progress.
/// </remarks>
public static class MergeStateProbe
{
    /// <summary>
    /// Returns one operation only. The order of the checks decides what is reported when several
    /// markers are left at once; an empty or missing gitDir means None.
    /// </summary>
    public static InProgressOperation Detect(string gitDir)
    {
        if (string.IsNullOrEmpty(gitDir) || !Directory.Exists(gitDir))
        {
            return InProgressOperation.None;
        }

        // rebase-merge is checked first; its `interactive` marker tells an interactive rebase apart.
        if (Directory.Exists(Path.Combine(gitDir, "rebase-merge")))
        {
            return File.Exists(Path.Combine(gitDir, "rebase-merge", "interactive"))
                ? InProgressOperation.InteractiveRebase
                : InProgressOperation.Rebase;
        }

        // rebase-apply is reported as a plain Rebase; it is never classed as interactive.
        if (Directory.Exists(Path.Combine(gitDir, "rebase-apply")))
        {
            return InProgressOperation.Rebase;
        }

        // Merge is checked ahead of cherry-pick and revert, so a stray MERGE_HEAD wins over them.
        if (File.Exists(Path.Combine(gitDir, "MERGE_HEAD")))
        {
            return InProgressOperation.Merge;
        }

        if (File.Exists(Path.Combine(gitDir, "CHERRY_PICK_HEAD")))
        {
            return InProgressOperation.CherryPick;
        }

        if (File.Exists(Path.Combine(gitDir, "REVERT_HEAD")))
        {
            return InProgressOperation.Revert;
        }

        return InProgressOperation.None;
    }
}
