/*
 * Checks a selected loose-file path before it is applied, and analyzes an apply that was
 * interrupted. ResolveSelectionAsync checks the new path and any original path in turn: valid
 * name, loose-files ownership, readable on-disk state, no change since review, and, for a rename,
 * that both paths refer to one object. The first check that fails settles the selection with its
 * conflict reason. AnalyzeInterruptedApplyAsync opens the session under a recovery lease and loads
 * the saved replay. It then reports one of four results: a problem, a plain reapply when nothing
 * was written, a blocked replay, or a per-operation classification.
 */
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>Applies the loose files of a reviewed session to the working folder.</summary>
internal sealed partial class LooseFileApplyService : ILooseFileApplyService
{
    private sealed partial class Run
    {
        /// <summary>Checks one selected path, its ownership and its current state against the review.</summary>
        public async Task<Pending> ResolveSelectionAsync(LooseApplySelection pick)
        {
            // A path that does not parse, or that names the root itself, is rejected before any
            // key exists, so it is settled with a default key.
            if (!FolderPathKey.TryFrom(pick.RelativePath, out var current, out _) || current.IsRoot)
            {
                return Settle(pick, default, null, LooseConflictReason.InvalidName, null);
            }

            FolderPathKey? previous = null;
            if (pick.OriginalRelativePath is { } original)
            {
                if (!FolderPathKey.TryFrom(original, out var key, out _) || key.IsRoot)
                {
                    return Settle(pick, current, null, LooseConflictReason.InvalidName, null);
                }

                previous = key;
            }

            // The current path and any original path must both resolve to a loose-files owner. No
            // owner at all and a non-loose owner are both reported as OwnedByRepository.
            var keys = previous is { } earlier ? new[] { current, earlier } : new[] { current };
            foreach (var key in keys)
            {
                var owner = FolderPathOwnership.Resolve(key, _roots, _exclusions, _comparer);
                if (owner is not { } seen)
                {
                    return Settle(pick, current, previous, LooseConflictReason.OwnedByRepository, null);
                }

                if (!seen.IsLooseFiles)
                {
                    return Settle(pick, current, previous, LooseConflictReason.OwnedByRepository, null);
                }
            }

            // Any read reason other than None stops resolution here, before the review snapshot is
            // compared.
            var (now, disk, reason) = await ReadSessionAsync(pick.RelativePath);
            if (reason is not LooseConflictReason.None)
            {
                return Settle(pick, current, previous, reason, null);
            }

            // The review comparison runs only when the selection carries a reviewed snapshot.
            if (pick.ReviewedSession is { } reviewed && ChangedSinceReview(reviewed, now))
            {
                return Settle(pick, current, previous, LooseConflictReason.SessionChangedSinceReview, now);
            }

            if (previous is { } from)
            {
                // The original path is read separately so its state can be matched against the new
                // path's state.
                var (was, wasDisk, wasReason) = await ReadSessionAsync(pick.OriginalRelativePath!);
                if (wasReason is not LooseConflictReason.None)
                {
                    return Settle(pick, current, previous, wasReason, now);
                }

                // If the comparer treats the two keys as different paths, the rename holds only if
                // the old path is now absent and the new one exists. If the comparer treats them
                // as equal (for example a case-only change under a case-insensitive comparer), the
                // new path must exist. Either the old read is absent or both reads are one entry,
                // and the spelling must match the requested rename.
                var sameObject = !_comparer.Equals(from, current)
                    ? was.IsAbsent && !now.IsAbsent
                    : !now.IsAbsent
                      && (was.IsAbsent || IsOneEntry(wasDisk, disk))
                      && IsSpelledAsRenamed(pick.OriginalRelativePath!, pick.RelativePath);
                if (!sameObject)
                {
                    return Settle(pick, current, previous, LooseConflictReason.SessionChangedSinceReview, now);
                }

                return new Pending(pick, current, previous, now, FolderChangeKind.Rename, null);
            }

            // A selection without an original path is not a rename, so its kind comes from the
            // effective source baseline and the current state.
            var source = _expectations.EffectiveSourceBaseline(current);
            return new Pending(pick, current, null, now, LooseConflictRules.DeriveKind(source, now), null);
        }
    }

    /// <summary>
    /// What a saved apply left behind. <see cref="Problem"/> is the reason the saved apply could not be
    /// established; <see cref="WroteAnything"/> says whether it reached any target before that.
    /// </summary>
    private sealed record ReplayInputs(
        Guid? ApplyId,
        LooseApplyPlan? Plan,
        bool WroteAnything,
        IReadOnlyDictionary<int, string> LastResults,
        string? Problem);

    /// <summary>One planned operation with its replay state and the entry found on disk.</summary>
    private sealed record ReplayOp(LooseApplyOp Op, LooseReplayOpState State, FolderEntryStat Stat);

    /// <inheritdoc/>
    public async Task<InterruptedApplyAnalysis> AnalyzeInterruptedApplyAsync(
        Guid sessionId, CancellationToken cancellationToken)
    {
        await using var handle = await _store.OpenAsync(
            sessionId, FolderSessionLeasePurpose.Recover, cancellationToken);
        // A session that needs no recovery gets zero counts and the nothing-to-recover message.
        if (!NeedsApplyRecovery(handle.Session))
        {
            return new InterruptedApplyAnalysis(sessionId, null, 0, 0, 0, 0, Array.Empty<string>(), false, false, false, null, NothingToRecoverMessage);
        }

        var replay = LoadReplay(handle.Manifest, handle.Paths);
        // The recovery directory is reported only when an apply id is known and its directory
        // exists.
        var recoveryDir = replay.ApplyId is { } applyId && Directory.Exists(handle.Paths.RecoveryFor(applyId))
            ? handle.Paths.RecoveryFor(applyId)
            : null;
        var total = replay.Plan?.Ops.Count ?? 0;

        if (replay.Problem is { } problem)
        {
            // Problem says why, and may still say an apply was running.
            return new InterruptedApplyAnalysis(
                sessionId, replay.ApplyId, total, 0, 0, 0, Array.Empty<string>(),
                replay.WroteAnything, false, false, recoveryDir, problem);
        }

        // Nothing was written yet: the session simply applies again.
        if (!replay.WroteAnything)
        {
            return new InterruptedApplyAnalysis(
                sessionId, replay.ApplyId, total, 0, total, 0, Array.Empty<string>(),
                false, false, true, recoveryDir, null)
            {
                ChangesTotal = replay.Plan is null
                    ? 0
                    : replay.Plan.Ops.Where(o => o.Item is not null).Select(o => o.Item.Value).Distinct().Count(),
            };
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The handle takes the saved apply id before ApplyRun is built over it.
        handle.ApplyId = replay.ApplyId;
        // The request is empty because replay works from the saved plan, not from new selections.
        var request = new LooseApplyRequest(sessionId, Array.Empty<LooseApplyRequestItem>());
        using var run = new ApplyRun(this, handle, request, null);
        if (run.OpenForReplay(replay.Plan, replay.LastResults, needWorkspace: false) is { } blocked)
        {
            // Replay is blocked; report why.
            return new InterruptedApplyAnalysis(
                sessionId, replay.ApplyId, total, 0, 0, 0, Array.Empty<string>(), true, false, false,
                recoveryDir, Describe(blocked));
        }

        // Every operation is classified first, then the classification is summarized into the
        // analysis.
        return run.Analyze(run.Classify());
    }
}
