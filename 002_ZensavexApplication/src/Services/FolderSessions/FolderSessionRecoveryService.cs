using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>Settles folder sessions that were left mid-way: at startup, and when the user asks.</summary>
public interface IFolderSessionRecoveryService
{
    /// <summary>The pass the app makes when it starts: every session left mid-way is marked for what it needs.</summary>
    Task<FolderSessionStartupReport> ReconcileAtStartupAsync(CancellationToken cancellationToken = default);

    /// <summary>Finishes what the startup pass found that needs no one's decision: cleanups and merges.</summary>
    Task ResumePendingWorkAsync(FolderSessionStartupReport report, CancellationToken cancellationToken = default);

    /// <summary>The user has looked at an interrupted apply: the session goes back to review.</summary>
    Task MarkRecoveredAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Runs a requested cleanup again, or takes back a preparation that never finished.</summary>
    Task<FolderSessionDiscardResult> RetryCleanupAsync(Guid sessionId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The startup pass over every folder session. A session is settled by what its records say happened: a manifest
/// that is missing or can't be trusted orphans the row; a preparation or an apply that no process holds any more
/// was interrupted; an agent that no process holds has ended.
/// </summary>
internal sealed class FolderSessionReconciliation
{
    private readonly FolderSessionStore _store;
    private readonly FolderSessionGate _gate;
    private readonly IFolderSessionRepository _sessions;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<FolderSessionReconciliation> _logger;

    public FolderSessionReconciliation(
        FolderSessionStore store,
        FolderSessionGate gate,
        IFolderSessionRepository sessions,
        IUnitOfWork unitOfWork,
        ILogger<FolderSessionReconciliation> logger)
    {
        _store = store;
        _gate = gate;
        _sessions = sessions;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task<FolderSessionStartupReport> ReconcileAsync(CancellationToken cancellationToken)
    {
        var attention = new List<FolderSessionReconcileItem>();
        var cleanups = new List<FolderSessionReconcileItem>();
        var rollbacks = new List<FolderSessionReconcileItem>();
        var merges = new List<FolderSessionReconcileItem>();
        var ended = new List<FolderSessionReconcileItem>();

        foreach (var row in await _sessions.ListAsync(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var finding = await ReconcileOneAsync(row, cancellationToken);
                var item = finding is null ? null : new FolderSessionReconcileItem(row.SessionKey, row.Id, finding.Value);
                switch (finding)
                {
                    case FolderSessionReconcileFinding.PendingCleanup: cleanups.Add(item!); break;
                    case FolderSessionReconcileFinding.PendingPreparationRollback: rollbacks.Add(item!); break;
                    case FolderSessionReconcileFinding.PendingMergeReconcile: merges.Add(item!); break;
                    case FolderSessionReconcileFinding.AgentEndedWithZensavex: ended.Add(item!); break;
                    case FolderSessionReconcileFinding.NeedsAttention: attention.Add(item!); break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Folder session {SessionId} could not be reconciled", row.Id);
                attention.Add(new FolderSessionReconcileItem(row.SessionKey, row.Id,
                    FolderSessionReconcileFinding.NeedsAttention));
            }
        }

        return new FolderSessionStartupReport(attention, cleanups, rollbacks, merges)
        {
            AgentsEndedWithZensavex = ended,
        };
    }

    private async Task<FolderSessionReconcileFinding?> ReconcileOneAsync(FolderSession row, CancellationToken cancellationToken)
    {
        if (row.IsCleanupRequested)
            return FolderSessionReconcileFinding.PendingCleanup;
        if (row.IsFinished)
            return null;

        var read = _store.TryReadManifest(row.Id);
        if (read.Manifest is null)
        {
            // Without its manifest the session's files can't be trusted to be changed: only a discard is left.
            var reason = read.Problem switch
            {
                FolderSessionManifestProblem.Missing => FolderSessionRecoveryReason.ManifestMissing,
                FolderSessionManifestProblem.Unreadable => FolderSessionRecoveryReason.ManifestUnreadable,
                _ => FolderSessionRecoveryReason.ManifestProblem,
            };
            if (row.State != FolderSessionState.NeedsRecovery || row.RecoveryReason != reason)
            {
                row.MarkIndexOrphaned(reason, DateTime.UtcNow);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                _logger.LogWarning("Folder session {SessionId} needs recovery: {Reason}", row.Id, reason);
            }
            return FolderSessionReconcileFinding.NeedsAttention;
        }

        if (row.State == FolderSessionState.NeedsRecovery)
            return FolderSessionReconcileFinding.NeedsAttention;
        if (row.State is FolderSessionState.Ready or FolderSessionState.Review or FolderSessionState.Completed)
            return null;

        // A session some process still works on is left to it.
        if (_gate.IsHeldHere(row.Id) || !_gate.IsLeaseFree(_store.PathsFor(row.Id), out _))
            return null;

        await using var context = await _store.OpenAsync(row.Id, FolderSessionLeasePurpose.Reconcile, cancellationToken);
        var session = context.Session;
        switch (session.State)
        {
            case FolderSessionState.Preparing:
                await context.TransitionAsync(
                    (s, at) => s.MarkNeedsRecovery(FolderSessionRecoveryReason.PreparationInterrupted, at),
                    cancellationToken: cancellationToken);
                return FolderSessionReconcileFinding.PendingPreparationRollback;

            case FolderSessionState.Applying:
                // The apply's result in the folder was never confirmed: its projection is missing until the
                // user has looked. A repository merge under way is settled from git's own state instead.
                var pendingMerge = context.Manifest.Repositories.Any(r => r.PendingMerge is not null);
                await context.TransitionAsync(
                    (s, at) => s.MarkNeedsRecovery(FolderSessionRecoveryReason.MissingProjection, at),
                    cancellationToken: cancellationToken);
                return pendingMerge
                    ? FolderSessionReconcileFinding.PendingMergeReconcile
                    : FolderSessionReconcileFinding.NeedsAttention;

            case FolderSessionState.Running:
                await context.TransitionAsync((s, at) => s.MarkAgentEnded(at), cancellationToken: cancellationToken);
                return FolderSessionReconcileFinding.AgentEndedWithZensavex;

            default:
                return null;
        }
    }
}

internal sealed class FolderSessionRecoveryService : IFolderSessionRecoveryService
{
    private readonly FolderSessionReconciliation _reconciliation;
    private readonly FolderSessionStore _store;
    private readonly FolderSessionCleanup _cleanup;
    private readonly IFolderSessionIntegrationService _integration;
    private readonly ILogger<FolderSessionRecoveryService> _logger;

    public FolderSessionRecoveryService(
        FolderSessionReconciliation reconciliation,
        FolderSessionStore store,
        FolderSessionCleanup cleanup,
        IFolderSessionIntegrationService integration,
        ILogger<FolderSessionRecoveryService> logger)
    {
        _reconciliation = reconciliation;
        _store = store;
        _cleanup = cleanup;
        _integration = integration;
        _logger = logger;
    }

    public Task<FolderSessionStartupReport> ReconcileAtStartupAsync(CancellationToken cancellationToken = default) =>
        _reconciliation.ReconcileAsync(cancellationToken);

    public async Task ResumePendingWorkAsync(
        FolderSessionStartupReport report, CancellationToken cancellationToken = default)
    {
        foreach (var item in report.PendingCleanups.Concat(report.PendingPreparationRollback))
        {
            if (item.SessionId is not { } id) continue;
            try
            {
                await RetryCleanupAsync(id, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Cleaning up folder session {SessionId} failed; it stays listed", id);
            }
        }

        foreach (var item in report.PendingMergeReconciles)
        {
            if (item.SessionId is not { } id) continue;
            try
            {
                var manifest = await _store.ReadManifestAsync(id, cancellationToken);
                foreach (var repository in manifest.Repositories)
                {
                    if (repository.PendingMerge is not null && repository.WorktreeId is { } worktreeId)
                        await _integration.ReconcileMergeAsync(id, worktreeId, cancellationToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Settling the merge of folder session {SessionId} failed", id);
            }
        }
    }

    public async Task MarkRecoveredAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var context = await _store.OpenAsync(sessionId, FolderSessionLeasePurpose.Recover, cancellationToken);
        // The session's own rules decide: only the reasons an interrupted apply gives allow a return to review.
        await _store.ConfirmRecoveredAsync(context, null, complete: false);
    }

    public async Task<FolderSessionDiscardResult> RetryCleanupAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var context = await _store.OpenAsync(sessionId, FolderSessionLeasePurpose.Cleanup, cancellationToken);
        var session = context.Session;
        FolderSessionCleanupResult result;
        if (!session.IsCleanupRequested
            && session is { State: FolderSessionState.NeedsRecovery, RecoveryFrom: FolderSessionState.Preparing })
        {
            // A preparation that never finished is taken back the way a failed one is.
            await context.TransitionAsync(
                (s, at) =>
                {
                    s.Discard(at);
                    s.RequestCleanup(at);
                },
                m => m with { Cleanup = m.Cleanup! with { Reason = FolderSessionCleanupReason.PreparationFailed } },
                cancellationToken);
        }

        result = await _cleanup.RunRequestedAsync(context);
        return new FolderSessionDiscardResult(result.Removed, result.Leftovers, result.Detail ?? string.Empty);
    }
}
