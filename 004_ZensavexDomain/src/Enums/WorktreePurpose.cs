namespace Zensavex.Domain.Enums;

// Supersedes ADR 0002 for the Main member: the primary worktree is a
// first-class peer that runs the same watcher. Its PR/CI reconciliation
// is view-backed and runs read-only against refs/remotes (§7.8.1), the
// same contract a non-checked-out peer uses.
public enum WorktreePurpose
{
    /// <summary>
    /// The numbers are explicit and 6 is skipped. Main is 7, so renumbering or filling the gap
    /// changes stored meanings.
    /// </summary>
    Feature = 0,
    Review = 1,
    Hotfix = 2,
    Experiment = 3,
    Auto = 4,
    Agent = 5,
    FolderSession = 6,
    /// <summary>
    /// Main keeps the value 7, not the next free number after Agent.
    /// </summary>
    Main = 7
}
