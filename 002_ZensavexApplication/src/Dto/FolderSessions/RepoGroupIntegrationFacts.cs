using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>The observable facts behind one repository group's integration state — the single input to <see cref="RepoGroupIntegrationState.From"/>.</summary>
/// <param name="SessionId">The session being integrated.</param>
/// <param name="SessionWorktreeId">The group's session worktree entity.</param>
/// <param name="RepositoryId">The group's repository row, when it is linked to Zensavex's managed store.</param>
/// <param name="RelativePath">The group's path within its <see cref="FolderSessionGroupingType"/> grouping.</param>
/// <param name="SessionWorktreePath">Absolute filesystem path of the session worktree at the group's path.</param>
/// <param name="SessionBranch">The session branch currently checked out; <c>null</c> when detached or absent.</param>
/// <param name="SessionTipSha">The session branch's current tip commit.</param>
/// <param name="UncommittedFiles">Files changed in the session worktree's index or working tree beyond what is committed.</param>
/// <param name="UntrackedFiles">Files neither staged nor committed in the session worktree.</param>
/// <param name="SourceCheckoutWorktreeId">The repository's <c>is_main</c> checkout, or <c>null</c> when no eligible path resolves one.</param>
/// <param name="SourceCheckoutPath">Absolute filesystem path of the source checkout at the group's path; <c>null</c> with <paramref name="SourceCheckoutWorktreeId"/>.</param>
/// <param name="SourceBranch">The source checkout's HEAD ref; <c>null</c> when detached or absent.</param>
/// <param name="RecordedSourceBranch">The branch recorded when the session was opened; used only to explain other-branch drift.</param>
/// <param name="BaselineCommit">The merge baseline recorded when the session was opened.</param>
/// <param name="SourceChangedFiles">Uncommitted plus untracked files in the source checkout at the group's path.</param>
/// <param name="SourceOperation">An operation open in the source checkout, if any.</param>
/// <param name="CommitsToMerge">Commits on the session branch not yet on <see cref="SourceBranch"/>.</param>
/// <param name="SourceCommitsNotInSession">Commits on <see cref="SourceBranch"/> not on the session branch.</param>
/// <param name="BaselineIsAncestorOfSource">Result of <see cref="IGitRepositoryClient.IsAncestorAsync"/> for the baseline and source-branch tip.</param>
/// <param name="AlreadyMerged">Whether the session branch tip is reachable from <see cref="SourceBranch"/>; for <see cref="TipRecordedOnSourceBranch"/> groups, consistent with the inspected pull request's merge outcome.</param>
/// <param name="PendingMergeInSource">Whether a merge session on another branch has target-side edits uncommitted in the source checkout.</param>
/// <param name="HasRemote">Whether the repository has a configured remote whose default branch can be consulted.</param>
/// <param name="HasPullRequestAccount">Whether an active Zensavex account is authenticated against that remote's host.</param>
/// <param name="SourceBranchOnRemote">For merge-ready groups with a source branch: whether that exact branch exists on the remote; <c>null</c> otherwise or when uncheckable (recorded in <see cref="FolderSessionWarningCode.FolderMergeRemoteBranchStatusUnknown"/>).</param>
/// <param name="Block">Why the group cannot merge, decided earlier by the caller; <c>null</c> for a merge-ready group.</param>
public sealed record RepoGroupIntegrationFacts(
    Guid SessionId,
    Guid SessionWorktreeId,
    Guid? RepositoryId,
    string? RelativePath,
    string SessionWorktreePath,
    string? SessionBranch,
    string SessionTipSha,
    int UncommittedFiles,
    int UntrackedFiles,
    Guid? SourceCheckoutWorktreeId,
    string? SourceCheckoutPath,
    string? SourceBranch,
    string? RecordedSourceBranch,
    string BaselineCommit,
    int SourceChangedFiles,
    InProgressOperation SourceOperation,
    int CommitsToMerge,
    int SourceCommitsNotInSession,
    bool BaselineIsAncestorOfSource,
    bool AlreadyMerged,
    bool PendingMergeInSource,
    bool HasRemote,
    bool HasPullRequestAccount,
    bool? SourceBranchOnRemote,
    RepoGroupBlock? Block)
{
    /// <summary>Whether the group can be merged now — the only recommendation this layer makes, and it abstains rather than endorses.</summary>
    public bool CanMerge => Block is null;

    /// <summary>Whether the session worktree still holds changes that a merge would not carry.</summary>
    public bool HasLeftovers => UncommittedFiles + UntrackedFiles > 0;

    /// <summary>Whether the source branch's history no longer contains the baseline as an ancestor — it was rewritten.</summary>
    public bool HistoryRewritten => !BaselineIsAncestorOfSource;

    /// <summary>Whether integrating the session branch as it stands would be a fast-forward.</summary>
    public bool FastForward => SourceCommitsNotInSession == 0 && !HistoryRewritten;

    /// <summary>The integration strategy the caller would select; also decides which warnings apply.</summary>
    public MergeMode MergeMode => HistoryRewritten ? MergeMode.NoFastForward : MergeMode.Default;
}

/// <summary>Why a repository group cannot be merged, carrying the caller's presentation <paramref name="Message"/>.</summary>
/// <param name="Kind">The blocking condition, for filtering warnings by recorded state.</param>
/// <param name="Message">Stable human-readable text the caller surfaces as a failed integration check.</param>
public sealed record RepoGroupBlock(RepoGroupBlockKind Kind, string Message);
