namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderChangeRefresh
{
    /// <summary>
    /// Names the trigger of a folder change refresh: background polling, a user gesture, or a
    /// preflight check.
    /// </summary>
    Poll,
    Gesture,
    Preflight
}

/// <summary>Why the app refused a directory before planning the session.</summary>
public enum FolderRejection
{
    /// <summary>
    /// Each member is one refusal reason reported before planning; Missing is the zero default.
    /// </summary>
    Missing,
    NotADirectory,
    Unreadable,
    FileSystemRoot,
    ContainsZensavexData,
    InsideZensavexData,
    GitEntryUnrecognized,
    InsideGitDir,
    Ambiguous
}

public enum FolderRootKind
{
    /// <summary>
    /// PlainFolder is the zero value, so an unclassified root reads as a plain folder.
    /// </summary>
    PlainFolder,
    RepositoryRoot,
    LinkedWorktreeRoot,
    /// <summary>
    /// The path resolves inside a checkout. For a submodule the containing
    /// checkout is the submodule checkout, not the top-level repository
    /// containing it.
    /// </summary>
    InsideRepository,
    /// <summary>
    /// The checkout is already a workspace root, never a session to add.
    /// </summary>
    AlreadyAdded,
    /// <summary>
    /// Blocked is the last member, so appending a kind after it leaves the values already declared
    /// unchanged.
    /// </summary>
    Blocked
}

public enum FolderScanPhase
{
    /// <summary>
    /// Members are declared in the order the scan moves through them.
    /// </summary>
    Walking,
    CheckingRepositories,
    Finishing
}

public enum FolderScanIssueSeverity
{
    /// <summary>
    /// Blocking is the zero value, so an issue with no severity set is treated as blocking.
    /// </summary>
    Blocking,
    Warning
}

public enum FolderScanIssueKind
{
    /// <summary>
    /// The first kinds concern Git entries found during the scan; later ones cover links, names and
    /// exclusions.
    /// </summary>
    CorruptGitEntry,
    AmbiguousGitEntry,
    BareRepository,
    SubmoduleCheckout,
    UnbornRepository,
    GitReadFailed,
    ReservedGitName,
    UnreadableEntry,
    SpecialFile,
    OtherVolume,
    LinkEscapesRoot,
    AbsoluteLink,
    LinkNotRepresentable,
    LinkCreationUnavailable,
    CaseCollision,
    NameNotPortable,
    ContainsZensavexData,
    CloudPlaceholder,
    InvalidExclusion,
    ExclusionHasNoEffect,
    /// <summary>
    /// LargeFolder is a size notice rather than a defect in any single entry.
    /// </summary>
    LargeFolder
}

public enum FolderSessionLeasePurpose
{
    /// <summary>
    /// Each purpose names which operation holds the session lease.
    /// </summary>
    Prepare,
    Agent,
    Apply,
    Cleanup,
    Recover,
    Reconcile
}

public enum FolderSessionManifestProblem
{
    /// <summary>
    /// Missing is the zero value, so a default problem reads as an absent manifest.
    /// </summary>
    Missing,
    Unreadable,
    NewerSchema,
    Foreign,
    OtherPlatform,
    Tampered
}

public enum FolderSessionPhase
{
    /// <summary>
    /// Members follow the order a session passes through while it is being set up and torn down.
    /// </summary>
    Verifying,
    Copying,
    RegisteringRepositories,
    CreatingWorktrees,
    Finishing,
    CleaningUp
}

public enum LooseApplyOutcome
{
    /// <summary>
    /// Applied is the zero value; NeedsRecovery is the only outcome that leaves work for a later
    /// recovery pass.
    /// </summary>
    Applied,
    StoppedBeforeWriting,
    RolledBack,
    NeedsRecovery
}

public enum LooseApplyPhase
{
    /// <summary>
    /// SavingRecoveryCopies precedes Writing, so recovery copies exist before any file is changed.
    /// </summary>
    Checking,
    SavingRecoveryCopies,
    Writing,
    RollingBack
}

public enum LooseBatchBlockKind
{
    /// <summary>
    /// Each kind is a reason the whole loose batch is blocked before any file is applied.
    /// </summary>
    SourceRootMissing,
    SourceRootMoved,
    SourceRootUnreadable,
    SourceRootNotWritable,
    ManifestUnreadable,
    WorkspaceUnreadable
}

public enum LooseFileDiffKind
{
    /// <summary>
    /// NoLongerChanged reports a file that was listed as changed but now matches again.
    /// </summary>
    Text,
    Binary,
    TooLarge,
    Link,
    Structure,
    Unsupported,
    NoLongerChanged
}

public enum LooseHashing
{
    /// <summary>
    /// UseIdentityCache is the zero value, so hashing reuses cached identity unless Always is asked
    /// for.
    /// </summary>
    UseIdentityCache,
    Always
}

public enum RepoGroupBlockKind
{
    /// <summary>
    /// The Session members describe the session worktree and the Source members the source
    /// checkout.
    /// </summary>
    SessionState,
    SessionWorktreeMissing,
    SessionOperationInProgress,
    SessionUnmerged,
    SessionDetached,
    NothingToMerge,
    SessionChanged,
    RepositoryMissing,
    SourceCheckoutUntracked,
    SourceChanged,
    SourceDetached,
    SourceBranchSwitched,
    SourceBeganDetached,
    SourceDirty,
    SourceOperationInProgress,
    PendingMerge,
    HistoryRewrittenNotConfirmed,
    Unreadable
}

public enum RepoMergeResult
{
    /// <summary>
    /// AlreadyMerged and NoPendingMerge are results without a failure, distinct from Failed and
    /// Aborted.
    /// </summary>
    Merged,
    AlreadyMerged,
    Conflicted,
    StillInProgress,
    Aborted,
    Failed,
    NoPendingMerge
}
