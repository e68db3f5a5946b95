using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// The working handle on one folder session: its session row, its manifest, its journal and the lease that lets
/// one process work on its checkouts, together with the write that changes its state.
/// </summary>
/// <remarks>
/// A state changes in one place, <see cref="TransitionAsync"/>. The session state arrives already set; the journal
/// record that accounts for it is written first, then the manifest is committed to disk with that state, and the
/// row state is saved last.
/// </remarks>
internal sealed class FolderSessionContext : IAsyncDisposable
{
    private readonly FolderSessionGate _gate;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IFolderSessionChangeNotifier _notifier;
    private readonly IFolderFileSystem _fileSystem;
    private readonly ILogger _logger;
    private readonly Func<string, FolderSessionJournal> _openJournal;

    private FolderSessionLeaseHandle? _lease;
    private FolderSessionGateTicket? _ticket;
    private FolderSessionJournal? _journal;
    private FolderLooseBaselineWriter? _looseBaselineWriter;
    private bool _retainLease;
    private bool _disposed;

    internal FolderSessionContext(
        FolderSession session,
        FolderSessionManifest manifest,
        FolderSessionPaths paths,
        FolderSessionDataRoot dataRoot,
        FolderSessionLeasePurpose purpose,
        FolderSessionLeaseHandle lease,
        FolderSessionGateTicket ticket,
        FolderSessionJournal journal,
        FolderSessionGate gate,
        IUnitOfWork unitOfWork,
        IFolderSessionChangeNotifier notifier,
        IFolderFileSystem fileSystem,
        ILogger logger,
        Func<string, FolderSessionJournal>? openJournal = null)
    {
        Session = session;
        Manifest = manifest;
        Paths = paths;
        DataRoot = dataRoot;
        Purpose = purpose;
        _lease = lease;
        _ticket = ticket;
        _journal = journal;
        _gate = gate;
        _unitOfWork = unitOfWork;
        _notifier = notifier;
        _fileSystem = fileSystem;
        _logger = logger;
        _openJournal = openJournal ?? (static path => FolderSessionJournal.Open(path));
    }

    public FolderSession Session { get; }

    /// <summary>
    /// The manifest as it last committed: the state's one home on disk. A caller's copy from before a change is
    /// stale; this one isn't, because every change replaces it under the lease.
    /// </summary>
    public FolderSessionManifest Manifest { get; private set; }

    public FolderSessionPaths Paths { get; }

    public FolderSessionDataRoot DataRoot { get; }

    public FolderSessionLeasePurpose Purpose { get; }

    /// <summary>
    /// The version an apply under way moved the folder to.
    /// </summary>
    public Guid? ApplyId { get; internal set; }

    /// <summary>
    /// Whether this context still holds the lease on the folder session.
    /// </summary>
    public bool HoldsLease => _lease is not null;

    public async Task TransitionAsync(
        Action<FolderSession, DateTime> transition,
        Func<FolderSessionManifest, FolderSessionManifest>? manifestUpdate = null,
        CancellationToken cancellationToken = default)
    {
        EnsureOpen();
        cancellationToken.ThrowIfCancellationRequested();

        var before = RecordedState.Of(Session);
        try
        {
            // The delegate mutates the row in place; restoring the recorded fields on a throw
            // keeps a half-applied transition from reaching the journal, manifest or save.
            transition(Session, DateTime.UtcNow);
        }
        catch
        {
            before.RestoreTo(Session);
            throw;
        }

        try
        {
            // The projection is taken before the caller's update so that update starts from the
            // new state; IsProjectionOf then rejects any update that rewrote the state fields,
            // Recovery or Cleanup presence.
            var manifest = Project(Manifest, Session, before);
            if (manifestUpdate is not null)
            {
                manifest = manifestUpdate(manifest);
            }
            EnsureSameSession(Manifest, manifest);
            if (!IsProjectionOf(manifest, Session))
            {
                throw new InvalidOperationException(
                    "A manifest update can't change what the session's state records.");
            }

            // Journal first, manifest second: if the manifest write fails, the journal still
            // records the state move, and the row is restored so neither the save nor the
            // in-memory manifest reflects it.
            WriteJournal(j => j.Append(new StateJournalRecord(before.State, Session.State,
                Session.RecoveryReason?.ToString())));
            FolderSessionFiles.WriteManifest(Paths, manifest, false, _fileSystem);
            // Replaced only after the disk write returned, so a failed write leaves Manifest as
            // the last committed copy.
            Manifest = manifest;
        }
        catch
        {
            before.RestoreTo(Session);
            throw;
        }

        if (before.State != Session.State)
        {
            _logger.LogInformation("Folder session {SessionId} state {From} -> {To}",
                Session.Id, before.State, Session.State);
        }

        // Past this point the manifest holds the transition even if the row save fails.
        await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        Notify();
    }

    /// <summary>
    /// Changes manifest fields the state doesn't lead to. The manifest is committed with the journal record
    /// accounting for the change, so a checkout's manifest never drifts from its journal.
    /// </summary>
    /// <remarks>
    /// The state itself never moves here: <see cref="TransitionAsync"/> writes it together with its own journal
    /// record. <paramref name="update"/> is handed the manifest as it last committed.
    /// </remarks>
    public async Task UpdateManifestAsync(
        Func<FolderSessionManifest, FolderSessionManifest> update,
        FolderSessionJournalRecord? record = null,
        CancellationToken cancellationToken = default)
    {
        EnsureOpen();
        cancellationToken.ThrowIfCancellationRequested();

        // The update receives the committed manifest, not a caller's copy, so it can't undo a
        // change made since that copy was taken.
        var manifest = update(Manifest);
        EnsureSameSession(Manifest, manifest);
        // State, its timestamp, ApplyingFrom, Recovery and Cleanup must compare equal; any of them
        // moving here would bypass the state journal record TransitionAsync writes.
        if (!SameState(Manifest, manifest))
        {
            throw new InvalidOperationException(
                "A folder session's state changes only through a transition.");
        }

        if (record is not null)
        {
            WriteJournal(j => j.Append(record));
        }
        FolderSessionFiles.WriteManifest(Paths, manifest, false, _fileSystem);
        Manifest = manifest;

        await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        Notify();
    }

    /// <summary>
    /// Writes one step of a repository's preparation together with its journal record: a row appearing in the
    /// session, the attach decided against the tip that was there, the recording that the worktree exists.
    /// </summary>
    public async Task RecordRepositoryAsync(ManifestRepository entry, CancellationToken cancellationToken = default)
    {
        EnsureOpen();
        cancellationToken.ThrowIfCancellationRequested();

        var index = IndexOf(entry.RelativePath);
        if (index < 0)
        {
            throw new InvalidOperationException("The repository was not planned for this folder session.");
        }
        var existing = Manifest.Repositories[index];
        // Steps only move forward; repeating the current step is allowed, so a retried write of
        // the same step passes.
        if (entry.Step < existing.Step)
        {
            throw new InvalidOperationException("A repository's preparation never moves back a step.");
        }
        if (!string.Equals(entry.PlannedWorktreePath, existing.PlannedWorktreePath, StringComparison.Ordinal) ||
            !string.Equals(entry.SessionBranch, existing.SessionBranch, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("A planned repository keeps its worktree path and branch.");
        }

        var link = Session.RepoLinkFor(entry.RelativePath);
        // An attach happens once: the row has no link yet, the entry names its repository and
        // baseline, and the step lies between Planned and Ready, Ready excluded.
        var attaching = entry.Step is >= FolderRepoPreparationStep.Planned and < FolderRepoPreparationStep.Ready &&
            link is null && entry.RepositoryId is not null && entry.BaselineCommit is not null;
        // A worktree is recorded when a creating-or-later step (before Ready) carries a worktree
        // id that differs from the linked one, or when there is no link yet.
        var worktreeRecorded = entry.Step is >= FolderRepoPreparationStep.AddStarted and <
                FolderRepoPreparationStep.Ready &&
            entry.WorktreeId is Guid worktreeId && (link is null || link.WorktreeId != worktreeId);
        // Only these two row changes are fenced to Preparing; a plain step record passes in any
        // state.
        if ((attaching || worktreeRecorded) && (Session.State != FolderSessionState.Preparing ||
                Session.IsCleanupRequested))
        {
            throw new InvalidOperationException(
                "A folder session's repositories change only while it is being prepared.");
        }
        // With no link, a worktree can only be recorded in the same write that attaches the
        // repository, so the link exists before RecordWorktreeCreated needs it.
        if (worktreeRecorded && link is null && !attaching)
        {
            throw new InvalidOperationException("A repository joins the folder session before its worktree is recorded.");
        }

        var repositories = Manifest.Repositories.ToArray();
        repositories[index] = entry;
        var manifest = Manifest with { Repositories = repositories };

        var records = new List<FolderSessionJournalRecord>
        {
            new PrepareRepoStepJournalRecord(entry.RelativePath, entry.Step, entry.RepositoryId, entry.WorktreeId),
        };
        if (attaching)
        {
            records.Add(new PrepareRepoAttachedJournalRecord(entry.RelativePath, entry.RepositoryId!.Value,
                entry.RegisteredBySession == true));
        }
        WriteJournal(j =>
        {
            j.AppendBatch(records);
            return 0L;
        });
        FolderSessionFiles.WriteManifest(Paths, manifest, false, _fileSystem);
        Manifest = manifest;

        // The row is changed only after the journal and manifest commit; a failure before this
        // leaves the session row untouched.
        if (attaching)
        {
            // The session worktree path falls back to the planned one while the worktree hasn't
            // reported its own.
            Session.AttachRepository(new FolderSessionRepoSpec(entry.RelativePath, entry.SourceCheckoutPath,
                entry.CommonGitDirectory, entry.SessionWorktreePath ?? entry.PlannedWorktreePath,
                entry.SourceBranch, new Sha(entry.BaselineCommit!), entry.SessionBranch, entry.RepositoryId!.Value,
                entry.SourceCheckoutWorktreeId));
        }
        if (worktreeRecorded)
        {
            Session.RecordWorktreeCreated(entry.RelativePath, entry.WorktreeId!.Value,
                entry.SessionWorktreePath ?? entry.PlannedWorktreePath);
        }

        await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        Notify();
    }

    /// <summary>
    /// Points a ready repository's recorded identity at whatever the worktree now names, after something outside
    /// this process made the two differ.
    /// </summary>
    public async Task RelinkRepositoryAsync(ManifestRepository entry, CancellationToken cancellationToken = default)
    {
        EnsureOpen();
        cancellationToken.ThrowIfCancellationRequested();

        var index = IndexOf(entry.RelativePath);
        if (index < 0)
        {
            throw new InvalidOperationException("The repository was not planned for this folder session.");
        }
        var existing = Manifest.Repositories[index];
        if (existing.Step != FolderRepoPreparationStep.Ready || entry.Step != FolderRepoPreparationStep.Ready)
        {
            throw new InvalidOperationException("Only a ready repository of a folder session is relinked.");
        }
        // Both ids and a non-blank canonical path are required, because the repaired entry
        // overwrites all three.
        if (entry.RepositoryId is not Guid repositoryId || entry.WorktreeId is not Guid worktreeId ||
            string.IsNullOrWhiteSpace(entry.RepositoryCanonicalPath))
        {
            throw new ArgumentException(
                "A relinked repository names both rows and the repository's path.", nameof(entry));
        }
        if (Session.State is FolderSessionState.Discarded || Session.IsCleanupRequested)
        {
            throw new InvalidOperationException("A folder session that is being thrown away can't be relinked.");
        }

        // Only identity fields are taken from entry; the path, branch, step and the rest stay as
        // they are in the committed manifest.
        var repaired = existing with
        {
            RepositoryId = repositoryId,
            RepositoryCanonicalPath = entry.RepositoryCanonicalPath,
            SourceCheckoutWorktreeId = entry.SourceCheckoutWorktreeId,
            WorktreeId = worktreeId,
            LockReason = entry.LockReason,
        };
        var repositories = Manifest.Repositories.ToArray();
        repositories[index] = repaired;
        var manifest = Manifest with { Repositories = repositories };

        WriteJournal(j => j.Append(new RepoRelinkedJournalRecord(entry.RelativePath, repositoryId, worktreeId)));
        FolderSessionFiles.WriteManifest(Paths, manifest, false, _fileSystem);
        Manifest = manifest;

        var link = Session.RepoLinkFor(entry.RelativePath);
        // The row is touched only when a link exists and differs, so a relink that matches the row
        // issues no row change.
        if (link is not null &&
            (link.RepositoryId != repositoryId || link.WorktreeId != worktreeId))
        {
            Session.RelinkWorktree(entry.RelativePath, repositoryId, worktreeId);
        }

        await _unitOfWork.SaveChangesAsync(CancellationToken.None);
        Notify();
    }

    /// <summary>
    /// Starts the loose baseline: the folder's non-Git files copied into this session's own store.
    /// <see cref="SealLooseBaselineAsync"/> finishes it and appends the <c>LooseCopied</c> step record.
    /// </summary>
    public ILooseBaselineWriter OpenLooseBaselineWriter()
    {
        EnsureOpen();
        if (Session.State != FolderSessionState.Preparing || Session.IsCleanupRequested)
        {
            throw new InvalidOperationException(
                "A folder session's loose baseline is written only while it is being prepared.");
        }
        // Checking both the manifest and the open writer refuses a second baseline whether the
        // first was sealed or is still being written.
        if (Manifest.LooseBaseline is not null || _looseBaselineWriter is not null)
        {
            throw new InvalidOperationException("A folder session's loose baseline is written once.");
        }

        _looseBaselineWriter = FolderSessionLooseBaseline.Create(Paths.LooseBaseline, Session.Id);
        return _looseBaselineWriter;
    }

    /// <summary>Finishes the loose baseline and references it from the manifest.</summary>
    public async Task SealLooseBaselineAsync(CancellationToken cancellationToken = default)
    {
        EnsureOpen();
        cancellationToken.ThrowIfCancellationRequested();
        var writer = _looseBaselineWriter ?? throw new InvalidOperationException(
            "No loose baseline is being written for this folder session.");
        // Cleared before Complete, so a throwing Complete can't be sealed twice, and dispose won't
        // close a writer already handed off.
        _looseBaselineWriter = null;

        var seal = writer.Complete();
        // The journal records the file count while the manifest records the entry count; the two
        // come from separate seal fields.
        await UpdateManifestAsync(
            m => m with
            {
                LooseBaseline = new ManifestLooseBaseline
                {
                    File = "loose-baseline.jsonl",
                    Sha256 = seal.Sha256,
                    EntryCount = seal.EntryCount,
                    TotalBytes = seal.TotalBytes,
                    WrittenAt = DateTime.UtcNow,
                },
            },
            new PrepareLooseCopiedJournalRecord(seal.FileCount, seal.TotalBytes),
            CancellationToken.None);
    }

    /// <summary>
    /// Reads the loose baseline back, entry by entry.
    /// </summary>
    public IAsyncEnumerable<LooseBaselineEntry> ReadLooseBaselineAsync(CancellationToken cancellationToken = default)
    {
        EnsureOpen();
        return FolderSessionLooseBaseline.ReadAsync(Paths, Manifest, cancellationToken);
    }

    /// <summary>
    /// Closes the loose baseline stream without touching the manifest or the journal.
    /// </summary>
    internal void CloseLooseBaselineWriter()
    {
        var writer = _looseBaselineWriter;
        _looseBaselineWriter = null;
        try
        {
            writer?.Dispose();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Could not close the loose baseline of folder session {SessionId}", Session.Id);
        }
    }

    /// <summary>
    /// Writes one fact the manifest doesn't decide - a cleanup step, a provider PID - to the journal, under this
    /// context's lease like every journal write.
    /// </summary>
    public long Append(FolderSessionJournalRecord record)
    {
        EnsureOpen();
        return WriteJournal(j => j.Append(record));
    }

    /// <summary>
    /// Writes several records to the journal as one batch.
    /// </summary>
    public void AppendBatch(IReadOnlyList<FolderSessionJournalRecord> records)
    {
        EnsureOpen();
        WriteJournal(j =>
        {
            j.AppendBatch(records);
            return 0L;
        });
    }

    public void RetainLeaseAfterDispose()
    {
        EnsureOpen();
        if (_lease is null)
        {
            throw new InvalidOperationException("This folder session's lease was already let go.");
        }
        _retainLease = true;
    }

    internal void CloseJournal()
    {
        var journal = _journal;
        _journal = null;
        try
        {
            journal?.Dispose();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Could not close the journal of folder session {SessionId}", Session.Id);
        }
    }

    /// <summary>Lets go of the journal and the lease, without waiting. Teardown paths that can't await.</summary>
    internal void ReleaseLease()
    {
        try
        {
            CloseLooseBaselineWriter();
            CloseJournal();
        }
        finally
        {
            _retainLease = false;
            var lease = _lease;
            _lease = null;
            lease?.Dispose();
        }
    }

    /// <summary>Lets go of the journal's file, the lease and the ticket, handing the lease to the gate first when it was asked to be retained.</summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }
        _disposed = true;

        try
        {
            CloseLooseBaselineWriter();
            CloseJournal();
        }
        finally
        {
            try
            {
                var lease = _lease;
                if (lease is not null)
                {
                    _lease = null;
                    try
                    {
                        if (_retainLease)
                        {
                            // The gate is handed the lease before this context's handle is
                            // disposed; the retained purpose is always Agent, whatever purpose
                            // this context was opened for.
                            _gate.Retain(lease, FolderSessionLeasePurpose.Agent);
                        }
                    }
                    finally
                    {
                        lease.Dispose();
                    }
                }
            }
            finally
            {
                // The ticket is let go last and even if the lease handling throws.
                _ticket?.Dispose();
                _ticket = null;
            }
        }
        return ValueTask.CompletedTask;
    }

    private FolderSessionJournal Journal()
    {
        // Checked on every write, not only at entry, so a context whose lease was released can't
        // reopen the journal.
        if (_lease is null)
        {
            throw new InvalidOperationException(
                "Only the holder of a folder session's lease writes its journal.");
        }
        // Opened lazily so a journal dropped after a failed write is reopened from the file on the
        // next write.
        _journal ??= _openJournal(Paths.Journal);
        return _journal;
    }

    /// <summary>Drops the open journal after a write that may have left it unusable, so the next write gets a fresh handle and a fresh look at the file.</summary>
    private T WriteJournal<T>(Func<FolderSessionJournal, T> write)
    {
        var journal = Journal();
        try
        {
            return write(journal);
        }
        catch
        {
            // Any exception drops the handle, including a failure in building the record inside
            // write.
            CloseJournal();
            throw;
        }
    }

    private void EnsureOpen()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_lease is null)
        {
            throw new InvalidOperationException("This folder session's lease was already let go.");
        }
    }

    private int IndexOf(string relativePath)
    {
        for (var i = 0; i < Manifest.Repositories.Count; i++)
        {
            if (string.Equals(Manifest.Repositories[i].RelativePath, relativePath, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }

    private void Notify()
    {
        try
        {
            _notifier.NotifyChanged();
        }
        catch (Exception e)
        {
            // A listener on the change feed must not fail the write that already landed.
            _logger.LogWarning(e, "A folder-session change listener failed for session {SessionId}", Session.Id);
        }
    }

    /// <summary>
    /// The manifest's state the row transitions to, distilled from the state the row recorded before it and the
    /// row's after-state.
    /// </summary>
    internal static FolderSessionManifest Project(
        FolderSessionManifest manifest,
        FolderSession session,
        RecordedState before)
    {
        ManifestRecovery? recovery = null;
        if (session.State == FolderSessionState.NeedsRecovery)
        {
            recovery = manifest.Recovery;
            // An existing Recovery is kept, with its original time, while the origin and reason
            // stay the same; a change in either starts a new occurrence.
            if (recovery is null ||
                recovery.From != session.RecoveryFrom || recovery.Reason != session.RecoveryReason)
            {
                // A new occurrence begins with the session's clock.
                recovery = new ManifestRecovery
                {
                    From = session.RecoveryFrom!.Value,
                    Reason = session.RecoveryReason!.Value,
                    At = session.StateChangedAt,
                };
            }
        }

        ManifestCleanup? cleanup = null;
        if (session.CleanupRequestedAt is { } requested)
        {
            // An existing Cleanup is kept as first written; the reason is derived only when the
            // request first appears.
            cleanup = manifest.Cleanup ??
                new ManifestCleanup
                {
                    RequestedAt = requested,
                    Reason = session.State == FolderSessionState.Discarded
                        ? FolderSessionCleanupReason.Recovery
                        : before.State == FolderSessionState.Preparing ||
                            before.RecoveryFrom == FolderSessionState.Preparing
                            ? FolderSessionCleanupReason.RepositoryRemoved
                            : FolderSessionCleanupReason.OwnerRequested,
                    KeepUnmergedBranches = false,
                };
        }

        return manifest with
        {
            State = session.State,
            StateChangedAt = session.StateChangedAt,
            ApplyingFrom = session.ApplyingFrom,
            Recovery = recovery,
            Cleanup = cleanup,
        };
    }

    private static bool IsProjectionOf(FolderSessionManifest manifest, FolderSession session)
    {
        if (manifest.State != session.State || manifest.StateChangedAt != session.StateChangedAt ||
            manifest.ApplyingFrom != session.ApplyingFrom ||
            (manifest.Recovery is null) != (session.State != FolderSessionState.NeedsRecovery))
        {
            return false;
        }
        if (manifest.Recovery is not null &&
            (manifest.Recovery.From != session.RecoveryFrom ||
                manifest.Recovery.Reason != session.RecoveryReason))
        {
            return false;
        }
        // Cleanup must be present exactly when a cleanup was requested, and carry that request's
        // time.
        return (manifest.Cleanup is null) == (session.CleanupRequestedAt is null) &&
            (manifest.Cleanup is null || manifest.Cleanup.RequestedAt == session.CleanupRequestedAt);
    }

    // The session fields a transition changes, kept so a failed write can put them back.
    internal sealed record RecordedState(
        FolderSessionState State,
        FolderSessionState? ApplyingFrom,
        FolderSessionState? RecoveryFrom,
        FolderSessionRecoveryReason? RecoveryReason,
        DateTime StateChangedAt,
        DateTime? CleanupRequestedAt)
    {
        /// <summary>
        /// The fields read here must match what AdoptRecordedState restores; a field a transition
        /// changes but left out here would survive a rollback.
        /// </summary>
        public static RecordedState Of(FolderSession s) =>
            new(s.State, s.ApplyingFrom, s.RecoveryFrom, s.RecoveryReason, s.StateChangedAt, s.CleanupRequestedAt);

        public void RestoreTo(FolderSession s) =>
            s.AdoptRecordedState(State, ApplyingFrom, RecoveryFrom, RecoveryReason, StateChangedAt, CleanupRequestedAt);
    }

    private static bool SameState(FolderSessionManifest a, FolderSessionManifest b) =>
        a.State == b.State && a.StateChangedAt == b.StateChangedAt && a.ApplyingFrom == b.ApplyingFrom &&
        a.Recovery == b.Recovery && a.Cleanup == b.Cleanup;

    private static void EnsureSameSession(FolderSessionManifest a, FolderSessionManifest b)
    {
        // Every identity and root field must match, so an update can't point the manifest at
        // another session or folder.
        if (a.SchemaVersion != b.SchemaVersion || a.SessionId != b.SessionId ||
            !string.Equals(a.SessionKey, b.SessionKey, StringComparison.Ordinal) ||
            a.FolderId != b.FolderId || !string.Equals(a.Platform, b.Platform, StringComparison.Ordinal) ||
            a.CreatedAt != b.CreatedAt ||
            !string.Equals(a.SourceRoot, b.SourceRoot, StringComparison.Ordinal) ||
            !string.Equals(a.SessionRoot, b.SessionRoot, StringComparison.Ordinal) ||
            !string.Equals(a.WorkspaceRoot, b.WorkspaceRoot, StringComparison.Ordinal) ||
            !string.Equals(a.MetadataRoot, b.MetadataRoot, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "A folder session's manifest keeps its identity and roots for life.");
        }
    }
}
