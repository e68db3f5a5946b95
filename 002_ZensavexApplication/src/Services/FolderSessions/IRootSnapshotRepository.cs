using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using ChangeKey = Zensavex.Domain.Dto.FolderChangeKey;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>How one apply ended: a new head, or a byte-identical tree already recorded.</summary>
internal enum ManifestAppliedResult
{
    /// <summary>
    /// A new head was recorded for this apply.
    /// </summary>
    Applied,
    /// <summary>
    /// The resulting tree is byte-identical to one already recorded, so no new head is written and
    /// the call still counts as a success.
    /// </summary>
    AlreadyApplied
}

/// <summary>Which way a manifest travels when its project differs from this machine's.</summary>
internal enum ManifestIntegrationKind
{
    Merge,
    PullRequest
}

/// <summary>The live folder's change feed, under the snapshot contract in
/// <c>docs/plans/folder-session-bookkeeping.md</c>.</summary>
/// <remarks>
/// <para>
/// The session's recorded baseline is the diff target. The live folder is read once, composed with
/// the session's apply journal (and with the interrupted apply's, when one is pending, which is
/// what hides its in-flight files), and compared independently against the baseline and against the
/// session's working tree.
/// </para>
/// <para>
/// The four lists are disjoint by construction: the live tree maps to each baseline path at most
/// once, and that one mapping is the entry.
/// </para>
/// </remarks>
internal interface IRootSnapshotRepository
{
    /// <summary>
    /// Records <c>baseline.json</c> and a fanned-out copy of every entry's stored bytes for a
    /// session being created.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The session payload under Application Data must already be expanded on disk: the fan-out
    /// copies each entry's stored bytes, and those bytes are only where the snapshot reads them when
    /// <see cref="FolderSnapshotContext.StoredPathIsAuthoritative"/> holds.
    /// </para>
    /// <para>
    /// The baseline must be taken while the source folder still holds its expanded bodies, which is
    /// why this runs before the expanded-body threshold is restored.
    /// </para>
    /// </remarks>
    Task<FolderSnapshotBaseline> CreateBaselineAsync(
        FolderSessionManifest manifest,
        FolderSessionPaths paths,
        IReadOnlyList<LooseBaselineEntry> baseline,
        IProgress<FolderSnapshotProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Walks the live folder under <paramref name="mode"/> (scope on the context).</summary>
    Task<LooseChangeSet> CollectAsync(
        FolderSnapshotContext context,
        LooseRefreshMode mode,
        CancellationToken cancellationToken = default);

    /// <summary>Resolves both sides of one change for the inspector (changed files in v1).</summary>
    Task<LooseFileDiff> GetFileDiffAsync(
        FolderSnapshotContext context,
        ChangeKey key,
        CancellationToken cancellationToken = default);

    /// <summary>Reads a session-side blob, hashing it on the fly when no hash is recorded.</summary>
    Task<byte[]> ReadBlobAsync(
        FolderSnapshotContext context,
        string blobId,
        long maxBytes,
        CancellationToken cancellationToken = default);

    /// <summary>Drops the session's cached live walks and correlations.</summary>
    void Forget(Guid sessionId);
}

/// <summary>How much freshness <see cref="IRootSnapshotRepository.CollectAsync"/> demands of the cache.</summary>
internal enum LooseRefreshMode
{
    /// <summary>
    /// Reuse a cached live snapshot while its cheap validator fingerprint still matches; otherwise
    /// rebuild it. Entry polling and card counts.
    /// </summary>
    Cached,

    /// <summary>
    /// Rebuild the live snapshot whether or not the cache validates, but reuse unchanged content
    /// hashes. Detail loads and verification.
    /// </summary>
    Fresh,

    /// <summary>Hash every live and session side. "Verified current": apply, commit, and publish.</summary>
    Exact
}

/// <summary>Which side of a correlation a hashing unit reads.</summary>
internal enum LooseHashSide
{
    /// <summary>
    /// Hash the live file in the source folder.
    /// </summary>
    Source,
    /// <summary>
    /// Hash the session's own copy of the file.
    /// </summary>
    Session
}

/// <summary>How far one recorded journal operation got when the failed apply analysis last replayed it.</summary>
/// <remarks>
/// <c>Done</c>: the journal recorded that the operation finished (invariant 6: step 3 is recorded
/// only after it returns).<br/>
/// <c>NotStarted</c>: the source verifiably still holds the journal's as-found fingerprint. Rolling
/// back restores a file with identical identity and content, so nothing observable distinguishes a
/// complete rollback of this operation from never starting; it is reversible by construction and
/// must not stop a session from completing.<br/>
/// <c>Unknown</c>: some intermediate this operation produces is on disk. The instance is gone; the
/// manual-cleanup path is the honest answer.
/// </remarks>
internal enum LooseReplayOpState
{
    /// <summary>
    /// Only an operation whose finish was recorded counts as done, so a crash between the write and
    /// its record lands in NotStarted or Unknown instead.
    /// </summary>
    Done,
    /// <summary>
    /// Safe to treat as never run, because the source still matches the journal's as-found
    /// fingerprint.
    /// </summary>
    NotStarted,
    /// <summary>
    /// An intermediate state is on disk and cannot be reconciled automatically, so it is left for
    /// manual cleanup.
    /// </summary>
    Unknown
}

/// <summary>The apply's operation kinds. Named constants, so a mistyped kind fails at compile time;
/// it is ordinal-persisted inside <c>apply-journal.json</c>.</summary>
internal enum LooseApplyOpKind
{
    /// <summary>
    /// The journal persists these by ordinal, so reordering or inserting a member changes how
    /// existing journals read back; new kinds go at the end.
    /// </summary>
    DeleteEntry,
    RemoveDirectory,
    MakeDirectory,
    WriteFile,
    CreateLink,
    RenameCaseOnly,
    SetExecutable
}

/// <summary>The apply steps, in order.</summary>
internal enum LooseApplyStep
{
    /// <summary>
    /// The values are explicit and rise with progress, so code can compare steps by order;
    /// renumbering would misread a journal already written.
    /// </summary>
    Begun = 0,
    Checked = 1,
    Planned = 2,
    CopiesSaved = 3,
    Written = 4,
    Recorded = 5
}

/// <summary>The three apply phases, in execution order.</summary>
internal enum LooseApplyOpPhase
{
    /// <summary>
    /// Removals come first, so a path freed here can be reused by a create later in the same apply.
    /// </summary>
    Remove,
    /// <summary>
    /// Folders are removed after their entries, so each one is empty by the time it is reached.
    /// </summary>
    RemoveFolders,
    /// <summary>
    /// Creates run last, once the removals have cleared any paths they reuse.
    /// </summary>
    Create
}
