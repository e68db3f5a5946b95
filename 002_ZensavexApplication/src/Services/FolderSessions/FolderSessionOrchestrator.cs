/*
 * Prepares a folder session in a fixed order. Three refusals are checked against the scan before
 * anything is written; the sources are then verified and planned, and the store creates the
 * session record and a context. Next the loose files are copied, their baseline sealed and
 * snapshotted, and each planned repository registered, given a worktree and saved as a row before
 * the session is marked Ready. Any exception after the context exists becomes a
 * FolderSessionPreparationException. The session is then cleaned up, or marked as needing recovery
 * when it can't be, and the failure is rethrown. Progress is reported by phase along the way.
 */
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Prepares a folder session from a confirmed scan: the session's record, each repository's own worktree on a
/// session branch, the loose files copied into the workspace with their baseline, and the snapshot the review
/// diffs them against. A preparation that fails is taken back; one that can't be taken back is left for recovery.
/// </summary>
internal sealed class FolderSessionOrchestrator
{
    private readonly FolderSessionStore _store;
    private readonly IFolderSessionRepoProvider _repositories;
    private readonly IFolderSessionMaterializer _materializer;
    private readonly IRootSnapshotRepository _snapshots;
    private readonly FolderSessionCleanup _cleanup;
    private readonly ILogger<FolderSessionOrchestrator> _logger;

    public FolderSessionOrchestrator(
        FolderSessionStore store,
        IFolderSessionRepoProvider repositories,
        IFolderSessionMaterializer materializer,
        IRootSnapshotRepository snapshots,
        FolderSessionCleanup cleanup,
        ILogger<FolderSessionOrchestrator> logger)
    {
        _store = store;
        _repositories = repositories;
        _materializer = materializer;
        _snapshots = snapshots;
        _cleanup = cleanup;
        _logger = logger;
    }

    public async Task<FolderSessionCreated> PrepareAsync(
        CreateFolderSessionRequest request,
        IProgress<FolderSessionProgress>? progress,
        CancellationToken cancellationToken)
    {
        var scan = request.Scan;
        // The three checks run in this order and each throws before any session id, record or file
        // exists: a blocked scan, then an unconfirmed oversize scan, then dirty repositories that
        // were not acknowledged.
        if (!scan.CanCreate)
            throw new FolderSessionPreparationException(FolderPreparationFailure.ScanBlocked);
        if (scan.ExceedsLimits && !request.SizeConfirmed)
            throw new FolderSessionPreparationException(FolderPreparationFailure.SizeNotConfirmed);
        if (scan.RequiresDirtyAcknowledgement && !request.ContinueFromCommittedHead)
            throw new FolderSessionPreparationException(FolderPreparationFailure.DirtyNotAcknowledged);

        // A reserved id from the request is used as it is; otherwise a new one is made.
        var sessionId = request.ReservedSessionId ?? Guid.NewGuid();
        Report(progress, sessionId, FolderSessionPhase.Verifying, scan);
        // Planning works from the verified list, not from the scan's own list, and places
        // repositories under this session's paths.
        var verified = await _repositories.VerifySourcesAsync(
            scan.Repositories, request.ContinueFromCommittedHead, cancellationToken);
        var planned = _repositories.Plan(_store.PathsFor(sessionId), verified);
        // Every effective exclusion is recorded as a directory.
        var exclusions = scan.EffectiveExclusions
            .Select(e => new ManifestExclusion { Path = e, IsDirectory = true })
            .ToList();
        // With no display name, the last segment of the canonical path is used; for example
        // "C:\work\site" gives "site".
        var begin = new FolderSessionBeginRequest(
            sessionId,
            request.FolderId,
            string.IsNullOrWhiteSpace(request.DisplayName) ? Path.GetFileName(scan.Root.CanonicalPath) : request.DisplayName,
            planned,
            exclusions,
            scan.SourceVolumeCaseSensitive,
            scan.SessionVolumeCaseSensitive,
            request.HarnessKind!,
            request.HarnessCommand!,
            request.ClaudeProfileId,
            request.InitialPrompt!);

        // Only a root that lies inside a repository passes that repository's path on to the store;
        // any other root passes null.
        var insideRepository = scan.Root.Kind == FolderRootKind.InsideRepository ? scan.Root.RepositoryPath : null;
        // await using disposes the context on every exit, after TakeBackAsync has finished on the
        // failure path.
        await using var context = await _store.CreateAsync(
            begin, scan.Root.CanonicalPath, insideRepository, cancellationToken);
        try
        {
            // The loose files go first, into the empty workspace; each repository's worktree then takes the
            // place the copy left for it.
            await CopyLooseFilesAsync(context, progress, scan, verified, cancellationToken);
            await PrepareRepositoriesAsync(context, progress, scan, cancellationToken);

            Report(progress, sessionId, FolderSessionPhase.Finishing, scan);
            // The done record is journalled before the session moves to Ready. The transition
            // ignores the caller's token, so a late cancellation can't stop a finished preparation
            // from being marked Ready.
            context.Append(new PrepareDoneJournalRecord());
            await context.TransitionAsync((s, at) => s.MarkReady(at), cancellationToken: CancellationToken.None);
        }
        catch (Exception ex)
        {
            // An existing preparation failure is kept as it is; a cancellation becomes Cancelled;
            // anything else becomes Unexpected, and both wrap the original exception.
            var failure = ex as FolderSessionPreparationException
                ?? (ex is OperationCanceledException
                    ? new FolderSessionPreparationException(FolderPreparationFailure.Cancelled, inner: ex)
                    : new FolderSessionPreparationException(FolderPreparationFailure.Unexpected, inner: ex));
            failure.SessionId = sessionId;
            _logger.LogWarning(ex, "Preparing folder session {SessionId} failed; taking it back", sessionId);
            Report(progress, sessionId, FolderSessionPhase.CleaningUp, scan);
            await TakeBackAsync(context, failure);
            // A plain throw rethrows an already-typed failure with its stack intact; only a newly
            // wrapped failure is thrown as a new exception.
            if (ReferenceEquals(failure, ex))
                throw;
            throw failure;
        }

        _logger.LogInformation("Folder session {SessionId} is ready", sessionId);
        return new FolderSessionCreated(sessionId, context.Session.SessionKey, context.Session.WorkspaceRoot,
            context.Session.DisplayName);
    }

    private async Task PrepareRepositoriesAsync(
        FolderSessionContext context, IProgress<FolderSessionProgress>? progress, FolderScanResult scan,
        CancellationToken cancellationToken)
    {
        // The loop enumerates a copy of the planned list, while the progress total reads Count
        // from the manifest's own list.
        var planned = context.Manifest.Repositories;
        var done = 0;
        foreach (var entry in planned.ToList())
        {
            // Cancellation is checked only between repositories; RegisterAsync and EnsureRowAsync
            // are given no token.
            cancellationToken.ThrowIfCancellationRequested();
            // The done count rises only after a repository's row is saved, so with 3 repositories
            // the second one reports 1 of 3.
            Report(progress, context.Session.Id, FolderSessionPhase.RegisteringRepositories, scan, done, planned.Count);
            var registered = await _repositories.RegisterAsync(entry, context);
            Report(progress, context.Session.Id, FolderSessionPhase.CreatingWorktrees, scan, done, planned.Count);
            // Each step takes the record the previous step returned, so a repository moves from
            // registered to created to saved.
            var created = await _repositories.CreateWorktreeAsync(registered, context, cancellationToken);
            await _repositories.EnsureRowAsync(created, context);
            done++;
        }
    }

    private async Task CopyLooseFilesAsync(
        FolderSessionContext context, IProgress<FolderSessionProgress>? progress, FolderScanResult scan,
        IReadOnlyList<DiscoveredRepository> repositories, CancellationToken cancellationToken)
    {
        var sessionId = context.Session.Id;
        // The materializer's progress is relayed as Copying, with its file and byte counts; both
        // repository counts carry the total, for example 2 of 2.
        var copyProgress = progress is null
            ? null
            : new Progress<FolderMaterializeProgress>(p => progress.Report(new FolderSessionProgress(sessionId,
                FolderSessionPhase.Copying, p.FilesDone, p.FilesExpected, p.BytesDone, p.BytesExpected,
                p.CurrentRelativePath, repositories.Count, repositories.Count)));
        // The writer is opened before the copy and filled by the materializer; it is sealed only
        // after the copy returns.
        var writer = context.OpenLooseBaselineWriter();
        var summary = await _materializer.CopyLooseFilesAsync(
            new FolderMaterializeRequest(
                context.Manifest.SourceRoot,
                context.Paths.WorkspaceRoot,
                repositories.Select(r => r.RelativePath).ToList(),
                scan.EffectiveExclusions,
                scan.SourceVolumeCaseSensitive,
                scan.SessionVolumeCaseSensitive,
                scan.Estimate),
            writer,
            copyProgress,
            cancellationToken);
        // Sealed before the journal record is written and before the baseline is read back, so the
        // snapshot sees only the sealed entries.
        await context.SealLooseBaselineAsync(cancellationToken);
        context.Append(new PrepareLooseCopiedJournalRecord(summary.FilesCopied, summary.BytesCopied));

        // The snapshot the review diffs the loose files against is taken from the baseline just sealed.
        var baseline = new List<LooseBaselineEntry>();
        // The whole baseline is read into memory before the snapshot is created.
        await foreach (var entry in context.ReadLooseBaselineAsync(cancellationToken))
            baseline.Add(entry);
        FolderSnapshotBaseline snapshot;
        try
        {
            // Only failures that are neither cancellations nor preparation failures are wrapped as
            // SnapshotFailed; those two propagate unchanged.
            snapshot = await _snapshots.CreateBaselineAsync(context.Manifest, context.Paths, baseline,
                cancellationToken: cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not FolderSessionPreparationException)
        {
            throw new FolderSessionPreparationException(FolderPreparationFailure.SnapshotFailed, inner: ex);
        }

        // A single call stores the snapshot's commit and time in the manifest and journals its
        // file, link and byte counts.
        await context.UpdateManifestAsync(
            m => m with
            {
                RootSnapshot = new ManifestRootSnapshot
                {
                    GitDir = FolderSessionLayout.RootGitFolderName,
                    BaselineCommit = snapshot.Commit.Value,
                    InitialBranch = "zensavex-baseline",
                    CreatedAt = snapshot.CommittedAt.UtcDateTime,
                },
            },
            new SnapshotBaselineJournalRecord(snapshot.Commit.Value, snapshot.FileCount, snapshot.LinkCount,
                snapshot.TotalBytes),
            cancellationToken);
    }

    /// <summary>
    /// Takes a failed preparation back. What can't be taken back leaves the session needing recovery, so it
    /// is never left looking usable.
    /// </summary>
    private async Task TakeBackAsync(FolderSessionContext context, FolderSessionPreparationException failure)
    {
        try
        {
            // Closed first because a failed copy can leave the writer open while cleanup runs.
            context.CloseLooseBaselineWriter();
            // A full removal ends the take-back here, without any recovery marking.
            var result = await _cleanup.RunAsync(context, FolderSessionCleanupMode.Preparation,
                FolderSessionDiscardOptions.Default);
            if (result.Removed)
                return;
            _logger.LogWarning("Folder session {SessionId} could not be taken back: {Detail}", context.Session.Id,
                result.Detail);
        }
        catch (Exception ex)
        {
            // Cleanup failures are logged and swallowed, so the recovery marking below still runs
            // and the original failure reaches the caller.
            _logger.LogWarning(ex, "Taking back folder session {SessionId} failed", context.Session.Id);
        }

        try
        {
            // The session is marked only while this context holds the lease and the session is
            // still Preparing; the transition ignores cancellation.
            if (context.HoldsLease && context.Session.State == FolderSessionState.Preparing)
            {
                await context.TransitionAsync(
                    (s, at) => s.MarkNeedsRecovery(FolderSessionRecoveryReason.PreparationFailed, at),
                    cancellationToken: CancellationToken.None);
            }
            // Set from the session's actual state after the attempt, not from whether the
            // transition ran.
            failure.LeftNeedsRecovery = context.Session.State == FolderSessionState.NeedsRecovery;
        }
        catch (Exception ex)
        {
            // A failed marking is logged and swallowed as well, so TakeBackAsync never throws past
            // the preparation failure.
            _logger.LogWarning(ex, "Folder session {SessionId} could not be marked for recovery", context.Session.Id);
        }
    }

    /// <summary>
    /// Phase reports carry 0 files and 0 bytes done against the scan's estimate; the repository
    /// counts default to 0 of 0.
    /// </summary>
    private static void Report(
        IProgress<FolderSessionProgress>? progress, Guid sessionId, FolderSessionPhase phase, FolderScanResult scan,
        int repositoriesDone = 0, int repositoriesTotal = 0) =>
        progress?.Report(new FolderSessionProgress(sessionId, phase, 0, scan.Estimate.FileCount, 0,
            scan.Estimate.TotalBytes, string.Empty, repositoriesDone, repositoriesTotal));
}
