/*
 * Inspects an apply that stopped partway, using its replayed ops, and then either finishes it or
 * rolls it back. Analyze counts ops by state, checks recovery copies and picks a message.
 * FinishInterruptedAsync hands the not-started ops and the done ops' effects to WriteAsync.
 * RollBackInterruptedAsync collects unknown ops and done ops that changed something, then undoes
 * them through UndoAll and SettleUndoAsync. Any check that blocks a path goes through Stayed,
 * which returns a NeedsRecovery result.
 */
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace Zensavex.Application.Services.FolderSessions;

internal sealed partial class LooseFileApplyService : ILooseFileApplyService
{
    private sealed partial class ApplyRun : IDisposable
    {
        public InterruptedApplyAnalysis Analyze(IReadOnlyList<ReplayOp> ops)
        {
            // Ops in the Unknown state are counted as changed since the apply, and any one of them
            // blocks finishing.
            var changed = ops.Where((r) => r.State == LooseReplayOpState.Unknown).ToList();
            // Finishing checks copies for every planned op that keeps a recovery copy, not only
            // the replayed ones.
            var copiesIntact = _plan.Ops.Where((o) => o.RecoveryCopy).All(_recovery.HasIntactCopy);
            // Rollback needs copies only for the ops it would touch: unknown ones, and done ones
            // whose effect changed something.
            var undoCopiesIntact = ops
                .Where((r) => r.State == LooseReplayOpState.Unknown || (r.State == LooseReplayOpState.Done && DoneEffect(r).Changed))
                .Where((r) => r.Op.RecoveryCopy)
                .All((r) => _recovery.HasIntactCopy(r.Op));
            var canFinish = changed.Count == 0 && copiesIntact;
            // Order of priority: damaged undo copies first, because rollback is then impossible
            // too; next, unknown ops; next, copies that block only finishing; otherwise null. For
            // example, one unknown op with all copies intact gives ChangedSinceMessage and
            // canFinish false.
            var message = !undoCopiesIntact ? CopiesDamagedMessage : changed.Count > 0 ? ChangedSinceMessage : !copiesIntact ? CopiesDamagedMessage : null;
            // Ops are grouped by their Item value, and ops without an Item are left out of the
            // change counts.
            var changes = ops.Where((r) => r.Op.Item != null).GroupBy((r) => r.Op.Item!.Value).ToList();
            return new InterruptedApplyAnalysis(
                _sessionId,
                _applyId,
                ops.Count,
                ops.Count((r) => r.State == LooseReplayOpState.Done),
                ops.Count((r) => r.State == LooseReplayOpState.NotStarted),
                changed.Count,
                changed.Select((r) => r.Op.RelativePath).Distinct(StringComparer.Ordinal).ToList(),
                true,
                canFinish,
                undoCopiesIntact,
                _recovery.Folder,
                message)
            {
                // A change counts as done only when all of its ops are done. It counts as undone
                // when at least one done op in it changed something.
                ChangesTotal = changes.Count,
                ChangesDone = changes.Count((g) => g.All((r) => r.State == LooseReplayOpState.Done)),
                ChangesUndone = changes.Count((g) => g.Any((r) => r.State == LooseReplayOpState.Done && DoneEffect(r).Changed)),
            };
        }

        public async Task<LooseApplyResult> FinishInterruptedAsync(IReadOnlyList<ReplayOp> ops)
        {
            // Finishing refuses while any op's outcome is unknown.
            if (ops.Any((r) => r.State == LooseReplayOpState.Unknown))
            {
                return Stayed(ChangedSinceMessage);
            }
            if (!_plan.Ops.Where((o) => o.RecoveryCopy).All(_recovery.HasIntactCopy))
            {
                return Stayed(CopiesDamagedMessage);
            }
            // Done ops are passed with their effects and are not run again. Only not-started ops
            // are written.
            var done = ops.Where((r) => r.State == LooseReplayOpState.Done).Select((r) => (r.Op, DoneEffect(r))).ToList();
            var notStarted = ops.Where((r) => r.State == LooseReplayOpState.NotStarted).Select((r) => r.Op).ToList();
            _owner._logger.LogInformation("Folder session {SessionId}: finishing apply {ApplyId} ({DoneCount} ops done, {LeftCount} to run)", _sessionId, _applyId, done.Count, notStarted.Count);
            return await WriteAsync(notStarted, done);

        }

        public async Task<LooseApplyResult> RollBackInterruptedAsync(IReadOnlyList<ReplayOp> ops)
        {
            var undo = new List<(LooseApplyOp Op, OpEffect Effect)>();
            foreach (var replay in ops)
            {
                if (replay.State == LooseReplayOpState.Unknown)
                {
                    // Unknown ops are always queued for undo, with a made-up effect labelled
                    // "unconfirmed".
                    undo.Add((replay.Op, new OpEffect("unconfirmed", null, false, null, true)));
                }
                else
                {
                    if (replay.State == LooseReplayOpState.Done)
                    {
                        var applied = DoneEffect(replay);
                        // Done ops that changed nothing are skipped, and not-started ops are never
                        // undone.
                        if (applied.Changed)
                        {
                            undo.Add((replay.Op, applied));
                        }
                    }
                }
            }
            // Only queued ops that keep a recovery copy need that copy to be intact.
            if (undo.Any((u) => u.Op.RecoveryCopy && !_recovery.HasIntactCopy(u.Op)))
            {
                return Stayed(CopiesDamagedMessage);
            }
            _owner._logger.LogInformation("Folder session {SessionId}: rolling back apply {ApplyId} ({UndoCount} ops to put back)", _sessionId, _applyId, undo.Count);
            // UndoAll's stamp and the undo count go to SettleUndoAsync, which builds the final
            // result.
            var stamp = UndoAll(undo);
            return await SettleUndoAsync(stamp, undo.Count, UndoneMessage);
        }

        /// <summary>
        /// Returns "restored" when the prior state was put back and "unconfirmed" otherwise.
        /// </summary>
        private string RestoreUnknown(LooseApplyOp op)
        {
            var source = _source!;
            var relative = op.RelativePath;
            try
            {
                var entry = source.Inspect(relative);
                switch (op.Before.Type)
                {
                    case FolderObjectType.None:
                        {
                            // The op had no prior object to put back.
                            return "unconfirmed";
                        }
                    case FolderObjectType.Directory:
                        {
                            // A directory is recreated only when nothing occupies the path now.
                            if (entry.Exists)
                            {
                                return "unconfirmed";
                            }
                            source.CreateDirectory(relative, op.Mode);
                            return "restored";
                        }
                    default:
                        {
                            // A file can come back only from its recovery copy, and only over a
                            // non-directory entry.
                            if (!op.RecoveryCopy)
                            {
                                return "unconfirmed";
                            }
                            if (entry.Kind == FolderObjectType.Directory)
                            {
                                return "unconfirmed";
                            }
                            // An existing entry is replaced only if it still matches the identity
                            // just inspected. Otherwise a new entry is created.
                            Restore(op, entry.Exists ? AnchoredReplace.Existing(AnchoredIdentity.Of(entry)) : AnchoredReplace.CreateNew);
                            return "restored";
                        }
                }
            }
            catch (Exception ex) when (ex is not LooseApplySimulatedCrashException)
            {
                _owner._logger.LogWarning(ex, "Folder session {SessionId}: could not put back op {OpId} of apply {ApplyId}", _sessionId, op.OpId, _applyId);
                return "unconfirmed";
            }
        }

        private LooseApplyResult Stayed(string message)
        {
            _owner._logger.LogInformation("Folder session {SessionId}: apply {ApplyId} was neither finished nor rolled back; it still needs recovery", _sessionId, _applyId);
            // Zero counts and empty item lists, with the recovery folder attached, so the caller
            // can retry recovery later.
            return Result(LooseApplyOutcome.NeedsRecovery, 0, 0, Array.Empty<LooseApplyPreflightItem>(), Array.Empty<LooseApplyPreflightItem>(), null, message, _recovery.Folder);
        }

        /// <summary>
        /// Keys are equal when phase and flag match and the paths are equal under
        /// FolderPathComparer. The hash combines the same three parts, so equal keys hash alike.
        /// </summary>
        private sealed class OverlapKeyComparer : IEqualityComparer<(LooseApplyOpPhase, bool, FolderPathKey)>
        {
            private readonly FolderPathComparer _paths;

            public OverlapKeyComparer(FolderPathComparer paths)
            {
                _paths = paths;
            }

            public bool Equals((LooseApplyOpPhase, bool, FolderPathKey) x, (LooseApplyOpPhase, bool, FolderPathKey) y)
            {
                return x.Item1 == y.Item1 && x.Item2 == y.Item2 && _paths.Equals(x.Item3, y.Item3);
            }

            public int GetHashCode((LooseApplyOpPhase, bool, FolderPathKey) key)
            {
                return HashCode.Combine(key.Item1, key.Item2, _paths.GetHashCode(key.Item3));
            }
        }
    }
}
