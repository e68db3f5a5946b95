using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.Application.Services.FolderSessions;

// The enums and small contracts the folder-session files name but the first commit declares nowhere.
// Members are the ones the callers use, in the order their comparisons need.

/// <summary>Which step of preparing a session a failure stopped at (FolderSessionPreparationException).</summary>
public enum FolderPreparationFailure
{
    Unexpected,
    SourceChanged,
    DirtyNotAcknowledged,
    UnbornRepository,
    RegistrationMismatch,
    BranchExists,
    WorktreeAddFailed,
    WorktreeNotListed,
    TargetPathCollision,
    CopyFailed,
    FileChangedDuringCopy,
    LinkCreationFailed,
    Cancelled,
    ScanBlocked,
    SizeNotConfirmed,
    SnapshotFailed,
}

/// <summary>
/// How far one repository of a session got while it was prepared. The order is the order of the steps:
/// callers compare with &lt; and &gt;=.
/// </summary>
public enum FolderRepoPreparationStep
{
    Planned,
    Registered,
    BranchChecked,
    AddStarted,
    Created,
    RowSaved,
    Ready,
    Removed,
}

/// <summary>What removing a session's checkout does with its session branch.</summary>
internal enum FolderRepoBranchDisposal
{
    Keep,
    Delete,
    DeleteIfAtBaseline,
}

/// <summary>Which part of a session's estate a path falls in.</summary>
public enum FolderSessionArea
{
    SessionRoot,
    Workspace,
    Metadata,
}

/// <summary>Whether a path is there, as far as the probe could tell.</summary>
public enum FolderPathExistence
{
    Unknown,
    Absent,
    Exists,
}

/// <summary>Why a folder session was refused an operation (FolderSessionRefusedException).</summary>
public enum FolderSessionRefusal
{
    NotFound,
    Preparing,
    Applying,
    NeedsRecovery,
    Discarded,
    Running,
    Busy,
    ManifestProblem,
    ManifestReadable,
    FolderInUse,
}

/// <summary>Why a session's lease could not be had (FolderSessionBusyException).</summary>
public enum FolderSessionBusyReason
{
    BusyHere,
    HeldElsewhere,
}

/// <summary>Why a session's cleanup was requested; recorded in the manifest and the journal.</summary>
public enum FolderSessionCleanupReason
{
    PreparationFailed,
    Discarded,
    OwnerRequested,
    Recovery,
    RepositoryRemoved,
}

/// <summary>How a cleanup ended.</summary>
internal enum FolderSessionCleanupOutcome
{
    Removed,
    PartiallyRemoved,
    Refused,
}

/// <summary>Whether a cleanup takes back a failed preparation or discards a session.</summary>
internal enum FolderSessionCleanupMode
{
    Preparation,
    Discard,
}

/// <summary>What an apply brings back: loose files, or one repository's branch.</summary>
public enum FolderSessionApplyKind
{
    LooseFiles,
    RepositoryMerge,
}

/// <summary>What a walk found at one path.</summary>
internal enum FolderWalkEntryKind
{
    File,
    Directory,
    Link,
    GitCandidate,
    ReservedGitEntry,
    Excluded,
    Special,
    OtherVolume,
    CaseCollision,
    NameNotPortable,
    CloudPlaceholder,
}

/// <summary>How a link found in the folder is carried into a session.</summary>
internal enum FolderLinkVerdict
{
    Recreate,
    Absolute,
    EscapesRoot,
    NotRepresentable,
}

/// <summary>What the nightly reconcile pass found for one session (FolderSessionReconcileReport).</summary>
public enum FolderSessionReconcileFinding
{
    NeedsAttention,
    PendingCleanup,
    PendingPreparationRollback,
    PendingMergeReconcile,
    AgentEndedWithZensavex,
}

/// <summary>Writes the loose baseline while a session is prepared.</summary>
internal interface ILooseBaselineWriter
{
    void Add(LooseBaselineEntry entry);
}

/// <summary>Relays that folder or folder-session state may have changed.</summary>
public interface IFolderSessionChangeNotifier
{
    event EventHandler? Changed;

    void NotifyChanged();
}

/// <summary>What removing one repository of a session did.</summary>
/// <param name="Record">The repository's record, marked Removed when it went.</param>
/// <param name="FullyRemoved">Whether the checkout, and what belongs to it, is gone.</param>
/// <param name="Outcome">What removing the folder from disk did, when it was tried.</param>
/// <param name="Detail">Why it was not removed, when it was not.</param>
internal sealed record FolderRepoRemovalResult(
    ManifestRepository Record,
    bool FullyRemoved,
    WorktreeDeleteOutcome? Outcome,
    string? Detail);

/// <summary>
/// What reading a session's manifest gave: the manifest, or the problem that kept it from being used.
/// </summary>
internal sealed class ManifestReadResult
{
    private ManifestReadResult(FolderSessionManifest? manifest, FolderSessionManifestProblem? problem, string? detail)
    {
        Manifest = manifest;
        Problem = problem;
        Detail = detail;
    }

    public FolderSessionManifest? Manifest { get; }

    public FolderSessionManifestProblem? Problem { get; }

    public string? Detail { get; }

    public static ManifestReadResult Missing { get; } =
        new(null, FolderSessionManifestProblem.Missing, "The manifest is missing.");

    public static ManifestReadResult Ok(FolderSessionManifest manifest) => new(manifest, null, null);

    public static ManifestReadResult Unreadable(string detail) =>
        new(null, FolderSessionManifestProblem.Unreadable, detail);

    public static ManifestReadResult Rejected(FolderSessionManifestProblem problem, string detail) =>
        new(null, problem, detail);
}
