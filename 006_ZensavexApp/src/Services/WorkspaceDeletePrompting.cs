using Avalonia.Media;
using Zensavex.Domain.Enums;
using Lucide.Avalonia;

namespace Zensavex.App.Services;

/// <summary>
/// Everything the deletion dialog shows about the row being deleted: what it is, which agent work it
/// interrupts, and whether there's any real work in it.
///
/// Built from the view-model because deleting gets there from several places (a workspace row, an
/// agent-picker row, the active shell's toolbar) and each would otherwise gather its own slightly
/// different set.
/// </summary>
public record WorkspaceDeletePrompt(
    string DisplayName,
    string BranchName,
    string HarnessName,
    Geometry? HarnessIcon,
    bool IsCloud,
    bool AgentWorking,
    bool AgentWaiting,
    bool HasLiveTerminal,
    LucideIconKind HarnessGlyph = LucideIconKind.Bot);

/// <summary>What deleting it would throw away, read off the row and its git status.</summary>
/// <param name="ChangedFiles">Uncommitted changes: staged plus unstaged modifications.</param>
/// <param name="UntrackedFiles">Files git doesn't know about.</param>
/// <param name="UnpushedCommits">Commits on the branch the remote doesn't have.</param>
/// <param name="HasUpstream">Whether there's a remote branch the work is being sent to.</param>
/// <param name="MergedIntoDefault">Whether the branch has already been integrated into the default branch.</param>
/// <param name="PrId">The open pull request for the branch, if there is one.</param>
/// <param name="PrState">That pull request's state.</param>
/// <param name="CheckFailed">Status collection threw — so the counts above are absent because the check failed, not because there's nothing to report.</param>
public record WorkspaceDeleteImpact(
    int? ChangedFiles,
    int? UntrackedFiles,
    int? UnpushedCommits,
    bool? HasUpstream,
    bool? MergedIntoDefault,
    string? PrId,
    PullRequestState? PrState,
    bool CheckFailed,
    /// <summary>
    /// Whether the worktree's branch has been merged into the <i>base</i> branch — the branch the
    /// worktree forked from. <c>true</c> when its commits are already in the base (nothing of yours is
    /// unique anywhere — deletion is safe); <c>false</c> when it has commits the base lacks, which are
    /// now reachable only from that orphaned branch. <c>null</c> when it could not be determined.
    /// </summary>
    bool? MergedIntoBase = null)
{
    /// <summary>
    /// Every count absent, and CheckFailed set — the shape the prompt uses when running git failed,
    /// so it can render "could not check" instead of misleading zeros.
    /// </summary>
    public static WorkspaceDeleteImpact Failed { get; } = new(
        ChangedFiles: null,
        UntrackedFiles: null,
        UnpushedCommits: null,
        HasUpstream: null,
        MergedIntoDefault: null,
        PrId: null,
        PrState: null,
        CheckFailed: true);
}

/// <summary>
/// What the folder-session delete dialog shows about the folder being removed: which work it
/// interrupts (a working or waiting agent, a live terminal, a checkout left mid-operation), and
/// what deleting it touches — the agent sessions it ends and every repository checkout it removes.
///
/// Built from the view-model because deleting gets there from several places (a folder row, the
/// enclosing workspace's events, the active folder's toolbar) and each would otherwise gather its
/// own slightly different set.
/// </summary>
public record FolderSessionDiscardPrompt(
    string DisplayName,
    string FolderName,
    string HarnessName,
    Geometry? HarnessIcon,
    bool AgentWorking,
    bool AgentWaiting,
    bool HasLiveTerminal,
    bool NeedsRecovery,
    IReadOnlyList<string> RepositoryNames,
    LucideIconKind HarnessGlyph = LucideIconKind.Bot);

/// <summary>
/// The choice made in the folder-session delete dialog: whether each repository's agent branch
/// with unmerged work is kept or removed.
/// </summary>
public record FolderSessionDiscardChoice(bool KeepUnmergedBranches);
