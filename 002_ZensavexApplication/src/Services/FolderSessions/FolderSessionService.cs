/*
 * Serves the GUI's calls on a folder session. Scanning is delegated to the scanner and creation to
 * the orchestrator. The other calls combine three sources: the database row, the manifest the
 * store reads from disk, and the leases the gate tracks. Every state change goes through a context
 * opened by _store.OpenAsync under a lease purpose, and the state is checked again there before
 * TransitionAsync. A successful TryBeginAgentAsync keeps the Agent lease after its context closes;
 * MarkAgentEndedAsync is the call that lets it go, so the two must pair. GetDiscardImpactAsync
 * only reads, while DiscardAsync and ForgetAsync change the session.
 */
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// A folder session's life as the GUI drives it: scan a folder, prepare a session, run its agent, read it,
/// discard or forget it.
/// </summary>
public interface IFolderSessionService
{
    Task<FolderScanResult> ScanAsync(
        FolderScanRequest request, IProgress<FolderScanProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>An id for a session about to be created, so a launch can be bound to it first.</summary>
    Task<Guid> ReserveSessionIdAsync();

    /// <summary>
    /// Delegates to the orchestrator's PrepareAsync; progress and cancellation pass through
    /// unchanged.
    /// </summary>
    Task<FolderSessionCreated> CreateAsync(
        CreateFolderSessionRequest request, IProgress<FolderSessionProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>The session as its row and manifest describe it; null when it no longer exists.</summary>
    Task<FolderSessionDetail?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Brings the row in line with what happened while nobody watched: an agent that ended.</summary>
    Task ReconcileAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Begun means the Agent lease is now held here and stays held until MarkAgentEndedAsync.
    /// </summary>
    Task<FolderSessionAgentStart> TryBeginAgentAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task MarkAgentEndedAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads what a discard would lose without changing anything; any part it can't read stays null
    /// or is marked failed.
    /// </summary>
    Task<FolderSessionDiscardImpact> GetDiscardImpactAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refused while an agent runs or an apply is under way, and, unless AbandonRecovery is set,
    /// while the session needs recovery.
    /// </summary>
    Task<FolderSessionDiscardResult> DiscardAsync(
        Guid sessionId, FolderSessionDiscardOptions options, CancellationToken cancellationToken = default);

    /// <summary>Drops the session from the list, leaving its files where they are.</summary>
    Task<FolderSessionForgetResult> ForgetAsync(Guid sessionId, CancellationToken cancellationToken = default);
}

internal sealed class FolderSessionService : IFolderSessionService
{
    private readonly IFolderSessionScanner _scanner;
    private readonly FolderSessionOrchestrator _orchestrator;
    private readonly FolderSessionStore _store;
    private readonly FolderSessionCleanup _cleanup;
    /// <summary>
    /// Tells which process holds a session's lease: this one, under a given purpose, or another.
    /// </summary>
    private readonly FolderSessionGate _gate;
    private readonly IFolderSessionRepository _sessions;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IFolderSessionChangeNotifier _notifier;
    private readonly IGitWorkingCopy _workingCopy;
    private readonly IGitBranches _branches;
    private readonly ILogger<FolderSessionService> _logger;
    /// <summary>
    /// Used only to count loose changes for the discard impact.
    /// </summary>
    private readonly ICompositeChangeCollector _collector;

    public FolderSessionService(
        IFolderSessionScanner scanner,
        FolderSessionOrchestrator orchestrator,
        FolderSessionStore store,
        FolderSessionCleanup cleanup,
        FolderSessionGate gate,
        IFolderSessionRepository sessions,
        IUnitOfWork unitOfWork,
        IFolderSessionChangeNotifier notifier,
        IGitWorkingCopy workingCopy,
        IGitBranches branches,
        ILogger<FolderSessionService> logger,
        ICompositeChangeCollector collector)
    {
        _collector = collector;
        _scanner = scanner;
        _orchestrator = orchestrator;
        _store = store;
        _cleanup = cleanup;
        _gate = gate;
        _sessions = sessions;
        _unitOfWork = unitOfWork;
        _notifier = notifier;
        _workingCopy = workingCopy;
        _branches = branches;
        _logger = logger;
    }

    public Task<FolderScanResult> ScanAsync(
        FolderScanRequest request, IProgress<FolderScanProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        _scanner.ScanAsync(request, progress, cancellationToken);

    /// <summary>
    /// Only the filesystem is checked. Nothing is written, and the row table is not consulted. The
    /// method runs synchronously behind Task.FromResult.
    /// </summary>
    public Task<Guid> ReserveSessionIdAsync()
    {
        // An id whose key already names a folder under the sessions root is passed over.
        Guid id;
        do id = Guid.NewGuid();
        while (Directory.Exists(_store.PathsFor(id).SessionRoot));
        return Task.FromResult(id);
    }

    public Task<FolderSessionCreated> CreateAsync(
        CreateFolderSessionRequest request, IProgress<FolderSessionProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        _orchestrator.PrepareAsync(request, progress, cancellationToken);

    /// <summary>
    /// With no row there is no session. A missing or broken manifest still yields a detail, with no
    /// repositories, a null source root and the read problem filled in.
    /// </summary>
    public async Task<FolderSessionDetail?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        var row = await _sessions.FindAsync(sessionId, cancellationToken);
        if (row is null)
            return null;
        var read = _store.TryReadManifest(sessionId);
        var manifest = read.Manifest;
        // Open elsewhere means the lease is neither held by this process nor free.
        var openElsewhere = !_gate.IsHeldHere(sessionId)
            && !_gate.IsLeaseFree(_store.PathsFor(sessionId), out _);
        // HasCarriedFiles is derived from the same count that is passed next to it.
        var repositories = manifest?.Repositories.Select(r => new FolderSessionRepoDetail(
                r.RelativePath, r.Step, r.RepositoryId, r.WorktreeId, r.SessionWorktreePath, r.SessionBranch,
                r.SourceBranch, r.BaselineCommit, r.CarriedFiles.Count > 0, r.CarriedFiles.Count)
            {
                HasPendingMerge = r.PendingMerge is not null,
            }).ToList()
            ?? [];
        return new FolderSessionDetail(
            SummaryOf(row),
            read.Problem,
            openElsewhere,
            _gate.IsHeldHere(sessionId, FolderSessionLeasePurpose.Agent),
            manifest?.SourceRoot,
            manifest?.ExcludedPaths.Select(e => e.Path).ToList() ?? [],
            repositories);
    }

    /// <summary>
    /// The row is checked first without a lease. The state is then read again under the Reconcile
    /// lease, because it may change between the two.
    /// </summary>
    public async Task ReconcileAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        var row = await _sessions.FindAsync(sessionId, cancellationToken);
        // Only a running session can have lost its agent while nobody watched; its agent holds the lease.
        if (row is null || row.State != FolderSessionState.Running
            || _gate.IsHeldHere(sessionId, FolderSessionLeasePurpose.Agent)
            || !_gate.IsLeaseFree(_store.PathsFor(sessionId), out _))
            return;
        await using var context = await _store.OpenAsync(sessionId, FolderSessionLeasePurpose.Reconcile, cancellationToken);
        if (context.Session.State == FolderSessionState.Running)
        {
            await context.TransitionAsync((s, at) => s.MarkAgentEnded(at), cancellationToken: cancellationToken);
            _logger.LogInformation("Folder session {SessionId}: its agent had ended", sessionId);
        }
    }

    /// <summary>
    /// Checks run in order: the row exists, the manifest reads, this process already runs the agent
    /// (then Begun again with no change), the row's state allows a launch, and only then is the
    /// lease taken.
    /// </summary>
    public async Task<FolderSessionAgentStart> TryBeginAgentAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        var row = await _sessions.FindAsync(sessionId, cancellationToken);
        if (row is null)
            return FolderSessionAgentStart.Refused(FolderSessionRefusal.NotFound);
        if (_store.TryReadManifest(sessionId).Manifest is null)
            return FolderSessionAgentStart.Refused(FolderSessionRefusal.ManifestProblem);
        if (_gate.IsHeldHere(sessionId, FolderSessionLeasePurpose.Agent))
            return FolderSessionAgentStart.Begun;
        if (RefusalFor(row) is { } refused)
            return FolderSessionAgentStart.Refused(refused);

        FolderSessionContext context;
        try
        {
            context = await _store.OpenAsync(sessionId, FolderSessionLeasePurpose.Agent, cancellationToken);
        }
        catch (FolderSessionBusyException)
        {
            // Any holder of the lease makes the start refuse with Running, whatever that holder is
            // doing.
            return FolderSessionAgentStart.Refused(FolderSessionRefusal.Running);
        }

        // The context is disposed on the refusal path too; only RetainLeaseAfterDispose keeps the
        // lease beyond it.
        await using (context)
        {
            // Checked again under the lease, because the row read earlier may be stale.
            if (RefusalFor(context.Session) is { } refusal)
                return FolderSessionAgentStart.Refused(refusal);
            await context.TransitionAsync(
                (s, at) =>
                {
                    // A completed session is relaunched; any other launchable state goes straight
                    // to running.
                    if (s.State == FolderSessionState.Completed) s.Relaunch(at);
                    else s.MarkRunning(at);
                },
                cancellationToken: cancellationToken);
            // The agent keeps the lease for as long as it runs; MarkAgentEnded lets it go.
            context.RetainLeaseAfterDispose();
        }

        return FolderSessionAgentStart.Begun;
    }

    /// <summary>
    /// The finally block releases the retained Agent lease in every case, even when the row is gone
    /// or the transition throws.
    /// </summary>
    public async Task MarkAgentEndedAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var row = await _sessions.FindAsync(sessionId, cancellationToken);
            if (row is null)
                return;
            // Any other state needs no transition; only the lease release below runs.
            if (row.State is FolderSessionState.Running or FolderSessionState.Applying)
            {
                // The apply holding the session may be this agent's own, so the agent's lease is joined, not waited on.
                await using var context = await _store.OpenAsync(sessionId, FolderSessionLeasePurpose.Agent,
                    cancellationToken);
                if (context.Session.State is FolderSessionState.Running or FolderSessionState.Applying)
                    await context.TransitionAsync((s, at) => s.MarkAgentEnded(at), cancellationToken: cancellationToken);
            }
        }
        finally
        {
            _gate.ReleaseRetained(sessionId, FolderSessionLeasePurpose.Agent);
        }
    }

    /// <summary>
    /// With no readable manifest, no repository is checked and the whole result is CheckFailed.
    /// </summary>
    public async Task<FolderSessionDiscardImpact> GetDiscardImpactAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        var read = _store.TryReadManifest(sessionId);
        if (read.Manifest is not { } manifest)
            return new FolderSessionDiscardImpact([], null, null, CheckFailed: true);

        // What each repository would lose: its uncommitted files and the session commits its folder doesn't have.
        var repositories = new List<FolderSessionRepoDiscardImpact>();
        // Each repository is read on its own, so one failure marks only that repository and the
        // rest are still read.
        foreach (var r in manifest.Repositories.Where(r => r.Step != FolderRepoPreparationStep.Removed))
        {
            int? uncommitted = null, notInSource = null;
            bool? merged = null;
            var failed = false;
            try
            {
                // Uncommitted counts only when the worktree folder still exists; otherwise it
                // stays null.
                if (r.SessionWorktreePath is { } worktree && Directory.Exists(worktree))
                    uncommitted = (await _workingCopy.GetStatusAsync(worktree, cancellationToken)).Count;
                // Branch comparisons need a known source branch and a session branch that has been
                // created.
                if (r.SourceBranch is { } sourceBranch && r.Step >= FolderRepoPreparationStep.Created)
                {
                    // The canonical repository path is preferred, with the registration path as
                    // the fallback.
                    var repository = r.RepositoryCanonicalPath ?? r.RegistrationPath;
                    notInSource = (await _branches.GetAheadBehindBetweenAsync(
                        repository, sourceBranch, r.SessionBranch, cancellationToken)).Ahead;
                    merged = await _branches.IsBranchMergedAsync(repository, r.SessionBranch, sourceBranch, cancellationToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Folder session {SessionId}: what discarding loses could not be read", sessionId);
                failed = true;
            }
            repositories.Add(new FolderSessionRepoDiscardImpact(r.RelativePath, r.SessionBranch,
                r.SourceBranch ?? string.Empty, uncommitted, notInSource, merged, null, null!, failed));
        }

        // The loose files changed and not applied back yet, counted as the review counts them; unknown when that read fails.
        int? pendingLoose = null;
        // Counting loose changes can fail without marking the check as failed; pendingLoose then
        // stays null.
        try
        {
            pendingLoose = FolderSessionChangeCount.LooseCountOf(
                (await _collector.CollectAsync(sessionId, FolderChangeRefresh.Poll, cancellationToken)).LooseGroup);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Folder session {SessionId}: its loose changes could not be counted", sessionId);
        }

        // One backup is counted per subfolder of the session's Recovery folder, and none when that
        // folder is missing.
        var backups = Directory.Exists(_store.PathsFor(sessionId).Recovery)
            ? Directory.GetDirectories(_store.PathsFor(sessionId).Recovery).Length
            : 0;
        return new FolderSessionDiscardImpact(repositories, pendingLoose, backups, repositories.Any(r => r.CheckFailed))
        {
            InterruptedApply = manifest.ActiveApply is not null,
        };
    }

    /// <summary>
    /// Runs under the Cleanup lease, so it can't overlap another process's work on the session.
    /// </summary>
    public async Task<FolderSessionDiscardResult> DiscardAsync(
        Guid sessionId, FolderSessionDiscardOptions options, CancellationToken cancellationToken = default)
    {
        await using var context = await _store.OpenAsync(sessionId, FolderSessionLeasePurpose.Cleanup, cancellationToken);
        var row = context.Session;
        if (row.State == FolderSessionState.Running)
            throw new FolderSessionRefusedException(FolderSessionRefusal.Running);
        if (row.State == FolderSessionState.Applying)
            throw new FolderSessionRefusedException(FolderSessionRefusal.Applying);
        if (row.State == FolderSessionState.NeedsRecovery && !options.AbandonRecovery)
            throw new FolderSessionRefusedException(FolderSessionRefusal.NeedsRecovery);

        // A repeated discard skips this step and only runs the cleanup again. The reason and
        // KeepUnmergedBranches are recorded in the manifest before any file is removed.
        if (!row.IsCleanupRequested)
        {
            await context.TransitionAsync(
                (s, at) =>
                {
                    // A session already discarded only gets its cleanup requested.
                    if (s.State != FolderSessionState.Discarded) s.Discard(at);
                    s.RequestCleanup(at);
                },
                m => m with
                {
                    Cleanup = m.Cleanup! with
                    {
                        Reason = FolderSessionCleanupReason.Discarded,
                        KeepUnmergedBranches = options.KeepUnmergedBranches,
                    },
                },
                cancellationToken);
        }

        // Detail may be null, and the returned result carries an empty string in its place.
        var result = await _cleanup.RunAsync(context, FolderSessionCleanupMode.Discard, options);
        return new FolderSessionDiscardResult(result.Removed, result.Leftovers, result.Detail ?? string.Empty);
    }

    /// <summary>
    /// No lease is taken and no files are removed. The row is deleted and listeners are notified;
    /// the session folder, if it exists, is reported as kept.
    /// </summary>
    public async Task<FolderSessionForgetResult> ForgetAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        var row = await _sessions.FindAsync(sessionId, cancellationToken)
            ?? throw new FolderSessionNotFoundException(sessionId);
        // Forgetting is for a session Zensavex can no longer trust to clean up: one whose record can be read is
        // discarded instead.
        if (_store.TryReadManifest(sessionId).Manifest is not null)
            throw new FolderSessionRefusedException(FolderSessionRefusal.ManifestReadable);
        var kept = Directory.Exists(_store.PathsFor(sessionId).SessionRoot)
            ? new[] { _store.PathsFor(sessionId).SessionRoot }
            : [];
        _sessions.Remove(row);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        _notifier.NotifyChanged();
        return new FolderSessionForgetResult(kept);
    }

    /// <summary>
    /// States are matched first. Any other state refuses as Discarded when the session is not
    /// launchable, and otherwise allows a launch.
    /// </summary>
    private static FolderSessionRefusal? RefusalFor(FolderSession session) => session.State switch
    {
        FolderSessionState.Preparing => FolderSessionRefusal.Preparing,
        FolderSessionState.Applying => FolderSessionRefusal.Applying,
        FolderSessionState.NeedsRecovery => FolderSessionRefusal.NeedsRecovery,
        FolderSessionState.Discarded => FolderSessionRefusal.Discarded,
        FolderSessionState.Running => FolderSessionRefusal.Running,
        _ when !session.IsLaunchable => FolderSessionRefusal.Discarded,
        _ => null,
    };

    /// <summary>
    /// Flattens the row for the list; a null harness kind or source branch becomes an empty string.
    /// </summary>
    internal static FolderSessionSummary SummaryOf(FolderSession s) => new(
        s.Id, s.FolderId, s.SessionKey, s.DisplayName, s.WorkspaceRoot, s.State, s.ApplyingFrom, s.RecoveryFrom,
        s.RecoveryReason, s.CreatedAt, s.StateChangedAt, s.CleanupRequestedAt, s.HarnessKind ?? string.Empty,
        s.ClaudeProfileId,
        s.RepoLinks.Select(l => new FolderSessionRepoSummary(l.SourceRelativePath, l.RepositoryId, l.WorktreeId,
            l.SessionWorktreePath, l.SourceBranch ?? string.Empty, l.BaselineCommit,
            l.SessionBranch)).ToList());
}
