/*
 * Builds the review data for one folder session and serves the reads that follow from it.
 * GetReviewAsync and GetChangeCountAsync both start from the composite change list the collector
 * returns. For ready loose files, GetReviewAsync also runs an apply preflight and rewrites each
 * loose change with the verdict found for it. Diff and blob reads skip the collector. They first
 * check the stored manifest's state, then load the session's loose-file snapshot and hand it to
 * the snapshot repository.
 */
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.FolderSessions;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Reads the user's change request back out of its working folder: a single composite list of its loose-file
/// changes and each repository's own changes.
/// </summary>
internal sealed class FolderSessionReviewService : IFolderSessionReviewService
{
    /// <summary>
    /// Source of the composite list of loose and repository changes; each collect call takes a
    /// refresh mode that controls how fresh the result is.
    /// </summary>
    private readonly ICompositeChangeCollector _collector;
    /// <summary>
    /// Used here only for its preflight, which reports what applying each selected loose change
    /// would do, without applying anything.
    /// </summary>
    private readonly LooseFileApplyService _apply;
    private readonly FolderSessionStore _store;
    private readonly IRootSnapshotRepository _snapshots;
    private readonly ILogger<FolderSessionReviewService> _logger;

    public FolderSessionReviewService(
        ICompositeChangeCollector collector,
        LooseFileApplyService apply,
        FolderSessionStore store,
        IRootSnapshotRepository snapshots,
        ILogger<FolderSessionReviewService> logger)
    {
        _collector = collector;
        _apply = apply;
        _store = store;
        _snapshots = snapshots;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<FolderSessionReview> GetReviewAsync(
        Guid sessionId,
        FolderChangeRefresh refresh,
        CancellationToken cancellationToken = default)
    {
        var composite = await _collector.CollectAsync(sessionId, refresh, cancellationToken);
        var loose = composite.LooseGroup;
        LooseBatchBlock? batchBlock = null;

        // Preflight runs only when the loose group is ready, has at least one change and comes
        // with a loose context; otherwise batchBlock stays null and the collected changes go out
        // undecorated.
        if (loose.Health == FolderGroupHealth.Ready && loose.Changes.Count > 0 && composite.Loose is { } context)
        {
            // Pre-classify the selectable changes so the list carries what each one will actually do when it
            // is applied back.
            var selectable = loose.Changes
                .Where(c => c.IsSelectable)
                .Select(c => new LooseApplySelection(
                    c.RelativePath,
                    c.Kind == FolderChangeKind.Rename ? c.OriginalRelativePath : null))
                .ToList();

            // An explicit preflight refresh hashes every file again; any other refresh mode may
            // reuse cached file identities.
            var hashing = refresh == FolderChangeRefresh.Preflight ? LooseHashing.Always : LooseHashing.UseIdentityCache;
            var preflight = await _apply.PreflightAsync(composite.Manifest, composite.Paths, context.Baseline, selectable,
                hashing, cancellationToken);

            // The batch block is also returned on the review itself, so callers see a batch-wide
            // stop as well as the per-change reasons.
            batchBlock = preflight.BatchBlock;
            var decorated = Decorate(loose.Changes, preflight);
            composite = composite.WithLooseChanges(decorated);
        }

        return new FolderSessionReview(sessionId, composite.Manifest.State, composite.Set, composite.Repositories,
            batchBlock);
    }

    /// <summary>
    /// Replaces each selectable change's conflict and fingerprints with the verdict preflight computed for it, and
    /// picks up an unsupported reason the preflight gives for it.
    /// </summary>
    private static IReadOnlyList<FolderChange> Decorate(
        IReadOnlyList<FolderChange> changes,
        LooseApplyPreflight preflight)
    {
        // Preflight items are matched to changes by exact, case-sensitive relative path.
        var byPath = preflight.Items.ToDictionary(i => i.RelativePath, StringComparer.Ordinal);
        var decorated = new List<FolderChange>(changes.Count);

        foreach (var change in changes)
        {
            // A change that can't be selected always becomes an unforceable conflict whose reason
            // is its own unsupported reason, whatever preflight said.
            if (!change.IsSelectable)
            {
                decorated.Add(change with
                {
                    Conflict = FolderChangeConflict.Conflict,
                    ConflictReason = change.UnsupportedReason,
                    CanForce = false
                });
                continue;
            }

            // A batch block overrides every per-item verdict: each selectable change shows the
            // block's message and can't be forced.
            var batchBlock = preflight.BatchBlock;
            if (batchBlock is not null)
            {
                decorated.Add(change with
                {
                    Conflict = FolderChangeConflict.Conflict,
                    ConflictReason = batchBlock.Message,
                    CanForce = false
                });
                continue;
            }

            // For example, an item whose verdict is a forceable conflict sets Conflict to that
            // status, CanForce to true and ConflictReason to the described reason text.
            if (byPath.TryGetValue(change.RelativePath, out var item))
            {
                decorated.Add(change with
                {
                    Conflict = item.Verdict.Status,
                    ConflictReason = LooseConflictRules.Describe(item.Verdict.Reason),
                    CanForce = item.Verdict.CanForce,
                    UnsupportedReason = item.UnsupportedReason ?? change.UnsupportedReason
                });
            }
            else
            {
                // A selectable change that preflight returned no item for is kept exactly as
                // collected.
                decorated.Add(change);
            }
        }

        return decorated;
    }

    /// <inheritdoc />
    public async Task<LooseFileDiff> GetLooseFileDiffAsync(
        Guid sessionId,
        FolderChangeKey key,
        CancellationToken cancellationToken = default)
    {
        var context = await LoadSnapshotAsync(sessionId, cancellationToken);
        return await _snapshots.GetFileDiffAsync(context, key, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<byte[]> ReadLooseBlobAsync(
        Guid sessionId,
        string blobId,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        // The id is checked against the snapshot's object-id format before any session data is
        // loaded.
        if (!FolderSnapshotContext.IsObjectId(blobId))
        {
            throw new ArgumentException("Not an object of the snapshot.", nameof(blobId));
        }

        // maxBytes must be at least 1; zero or a negative value throws before the snapshot is
        // read.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        var context = await LoadSnapshotAsync(sessionId, cancellationToken);
        return await _snapshots.ReadBlobAsync(context, blobId, maxBytes, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<FolderSessionChangeCount> GetChangeCountAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // Counts use the poll refresh mode, unlike reviews, which use whatever refresh the caller
        // asks for.
        var composite = await _collector.CollectAsync(sessionId, FolderChangeRefresh.Poll, cancellationToken);
        var looseCount = FolderSessionChangeCount.LooseCountOf(composite.LooseGroup);
        var repoChanges = composite.Repositories.Sum(r => r.ChangeCount ?? 0);
        // For example, 3 loose changes and repositories reporting 2 and null give a total of 5
        // with complete false. A null loose count adds 0 to the total and also makes the count
        // incomplete.
        var complete = looseCount is { } && composite.Repositories.All(r => r.ChangeCount is { });
        return new FolderSessionChangeCount(sessionId, looseCount.GetValueOrDefault() + repoChanges, looseCount,
            complete, composite.Repositories);
    }

    /// <summary>
    /// Loads the snapshot context of the session's loose files that the read path works against.
    /// </summary>
    private async Task<FolderSnapshotContext> LoadSnapshotAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var manifest = await _store.ReadManifestAsync(sessionId, cancellationToken);
        // Reads fail with an explanatory message unless the session is past preparing, not
        // discarded and has no recorded cleanup.
        if (manifest.State == FolderSessionState.Preparing)
        {
            throw new InvalidOperationException(
                "This folder session is still being prepared, so it has no changes to review yet.");
        }

        if (manifest.State == FolderSessionState.Discarded || manifest.Cleanup is not null)
        {
            throw new InvalidOperationException(
                "This folder session was discarded, so it has no changes to review.");
        }

        var paths = FolderSessionLayout.For(_store.DataRoot, sessionId);
        try
        {
            // A load failure is reworded only when the manifest records no root snapshot; any
            // other InvalidOperationException propagates unchanged.
            return await FolderSnapshotContext.LoadAsync(manifest, paths, cancellationToken);
        }
        catch (InvalidOperationException ex) when (manifest.RootSnapshot is null)
        {
            // A session prepared before the loose side kept a snapshot has none to load.
            _logger.LogDebug(ex, "Folder session {SessionId} has no snapshot of its loose files", sessionId);
            throw new InvalidOperationException(
                "This folder session was made before Zensavex kept a snapshot of its loose files, so they can't be " +
                "reviewed.", ex);
        }
    }
}
