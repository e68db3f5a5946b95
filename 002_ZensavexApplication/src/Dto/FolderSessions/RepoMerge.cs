/*
 * Two merge enums. RepoGroupBlockKind gives eighteen explicit block reasons, zero to seventeen,
 * most prefixed Session or Source. RepoMergeResult gives seven merge results, zero to six.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum RepoGroupBlockKind
{
    SessionState = 0, SessionWorktreeMissing = 1, SessionOperationInProgress = 2, SessionUnmerged = 3,
    SessionDetached = 4, NothingToMerge = 5, SessionChanged = 6,
    RepositoryMissing = 7, SourceCheckoutUntracked = 8, SourceChanged = 9, SourceDetached = 10,
    SourceBranchSwitched = 11, SourceBeganDetached = 12, SourceDirty = 13, SourceOperationInProgress = 14,
    PendingMerge = 15, HistoryRewrittenNotConfirmed = 16, Unreadable = 17
}

public enum RepoMergeResult { Merged = 0, AlreadyMerged = 1, Conflicted = 2, StillInProgress = 3, Aborted = 4, Failed = 5, NoPendingMerge = 6 }
