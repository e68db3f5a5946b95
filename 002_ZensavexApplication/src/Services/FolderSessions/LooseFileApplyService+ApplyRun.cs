/*
 * Rolls back and replays loose-file apply runs against the source folder. On rollback, UndoAll
 * reverses the collected op effects from the highest OpId down and journals each result;
 * SettleUndoAsync then turns the count of unconfirmed undos into either a RolledBack completion or
 * a NeedsRecovery mark. For a replay, OpenForReplay must run first, because it sets _replay,
 * _plan, _lastResults and _source. Classify then compares what each path holds now with the plan's
 * Before and After states to label every op, and DoneEffect rebuilds what a done op left.
 * ObserveNow is the shared way to fingerprint a path, hashing file bytes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

internal sealed partial class LooseFileApplyService
{
    private sealed partial class ApplyRun : IDisposable
    {
        /// <summary>
        /// Gives the manifest fingerprint an item ends with once its done ops are counted. If the
        /// last done op of the item that recorded a mode left 0755 plus higher type bits, only the
        /// bits kept by UnixPermissionBits go into Mode; otherwise the item's Session fingerprint
        /// is returned unchanged.
        /// </summary>
        private static ManifestFingerprint ResultOf(LooseApplyPlanItem item, List<(LooseApplyOp Op, OpEffect Effect)> done)
        {
            // Takes the mode the last done op of this item left, or null when none recorded one.
            var mode = done.Where(e => e.Op.Item == item.Index && e.Effect.Mode is not null).Select(e => e.Effect.Mode).LastOrDefault();
            if (mode is null)
                return item.Session;
            // Masking keeps file-type bits from a raw stat mode out of the manifest.
            return item.Session with { Mode = mode.Value & UnixPermissionBits };
        }

        /// <summary>Undoes <paramref name="undo"/> in reverse <see cref="LooseApplyOp.OpId"/> order.</summary>
        /// <returns>How many were left unconfirmed.</returns>
        private int UndoAll(List<(LooseApplyOp Op, OpEffect Effect)> undo)
        {
            // Sorting ascending and then walking from the end undoes later ops before earlier
            // ones, so an op at a path is reversed before whatever preceded it there.
            undo.Sort((x, y) => x.Op.OpId.CompareTo(y.Op.OpId));
            var unconfirmed = 0;
            Report(LooseApplyPhase.RollingBack, 0, undo.Count);
            // Effects marked Unknown go to RestoreUnknown, because there is no recorded effect to
            // undo by; every other effect goes to Undo. Only the literal result "unconfirmed"
            // raises the count.
            for (var i = undo.Count - 1; i >= 0; i--)
            {
                var (op, effect) = undo[i];
                var result = effect.Unknown ? RestoreUnknown(op) : Undo(op, effect);
                if (result == "unconfirmed")
                    unconfirmed++;
                // Best-effort between ops: a journal error here must not stop the rest of the undo.
                TryAppend(new LooseRollbackOpJournalRecord(_applyId, op.OpId, result));
                // Progress counts ops finished so far: with three ops, undoing index 2 reports 1
                // of 3 and undoing index 0 reports 3 of 3.
                Report(LooseApplyPhase.RollingBack, undo.Count - i, undo.Count);
            }
            return unconfirmed;
        }

        /// <summary>Settles an undo: <c>RolledBack</c>, or, when something could not be read back, records it and
        /// reports <c>NeedsRecovery</c>.</summary>
        private async Task<LooseApplyResult> SettleUndoAsync(int unconfirmed, int undone, string rolledBackMessage)
        {
            // Zero unconfirmed means every undo was carried out or confirmed, so the apply can be
            // closed as RolledBack.
            if (unconfirmed == 0)
            {
                try
                {
                    // A replay confirms through ConfirmRecoveredAsync with the rolled-back
                    // manifest, whereas a live run appends the record itself and completes the
                    // apply as RolledBack.
                    if (_replay)
                        await _owner._store.ConfirmRecoveredAsync(_context, new LooseApplyRolledBackJournalRecord(_applyId), false,
                            RolledBackManifest);
                    else
                    {
                        _context.Append(new LooseApplyRolledBackJournalRecord(_applyId));
                        await _owner._store.CompleteApplyAsync(_context,
                            new FolderSessionApplyCompletion("RolledBack", true));
                    }
                }
                catch (Exception e)
                {
                    // A failure to close the apply is only logged; the undo itself has already
                    // happened on disk, so the result below still reports RolledBack.
                    _owner._logger.LogWarning(e,
                        "Folder session {SessionId}: apply {ApplyId} was undone, but ending it failed; it is settled at the next start",
                        _sessionId, _applyId);
                }

                _owner._logger.LogInformation("Folder session {SessionId}: apply {ApplyId} was rolled back ({Undone} ops undone)",
                    _sessionId, _applyId, undone);
                // A rollback reports no applied or already ops and no unexpected items, but keeps
                // the recovery folder so the saved pre-apply objects can still be found.
                return Result(LooseApplyOutcome.RolledBack, 0, 0, _items!, [], block: null, message: rolledBackMessage, recoveryFolder: _recovery.Folder);
            }

            try
            {
                // The record carries the unconfirmed count. A live run also moves the session to
                // NeedsRecovery with CancellationToken.None, so this last step cannot be cancelled
                // part-way.
                _context.Append(new LooseApplyNeedsRecoveryJournalRecord(_applyId, unconfirmed));
                if (!_replay)
                    await _context.TransitionAsync((session, now) => session.MarkNeedsRecovery(FolderSessionRecoveryReason.ProjectionContentConflict, now),
                        NeedsRecoveryManifest, CancellationToken.None);
            }
            catch (Exception e)
            {
                // Failure to record the need for recovery is logged, and the NeedsRecovery result
                // is still returned.
                _owner._logger.LogWarning(e,
                    "Folder session {SessionId}: could not record that apply {ApplyId} needs recovery; the next start does",
                    _sessionId, _applyId);
            }

            _owner._logger.LogWarning("Folder session {SessionId}: apply {ApplyId} could not be fully undone ({Unconfirmed} unconfirmed); it needs recovery",
                _sessionId, _applyId, unconfirmed);
            return Result(LooseApplyOutcome.NeedsRecovery, 0, 0, _items!, [], block: null, message: NeedsRecoveryMessage, recoveryFolder: _recovery.Folder);
        }

        /// <summary>What an op that failed part-way left behind, as far as its target shows.</summary>
        /// <returns>The effect to undo it by; <c>null</c> when its target could not be looked at.</returns>
        private OpEffect? EffectOfFailed(LooseApplyOp op)
        {
            // The outcome is judged from the target alone: "applied" only when the path now
            // matches After and no longer matches Before, otherwise "already".
            var source = _source!;
            try
            {
                // A case-only rename is not inspected and is always treated as "already".
                if (op.Kind == LooseApplyOpKind.RenameCaseOnly)
                    return new("already", null, false, null, false);
                var (now, stat) = ObserveNow(source, op.RelativePath);
                if (LooseConflictRules.SameObject(now, op.After.ToFingerprint()) && !LooseConflictRules.SameObject(now, op.Before.ToFingerprint()))
                {
                    // The identity and raw mode of what now exists are kept so that Undo can later
                    // replace or delete exactly this object.
                    return new("applied", stat.Exists ? LooseApplyIdentity.Of(stat) : null, false, stat.UnixMode, false);
                }
                return new("already", null, false, null, false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors lead to null; any other exception propagates to the
                // caller.
                _owner._logger.LogDebug(e, "Folder session {SessionId}: could not look at the target of a failed op of apply {ApplyId}", _sessionId, _applyId);
                return null;
            }
        }

        /// <summary>
        /// Reverses one op using its recorded effect and returns "restored", "kept" or
        /// "unconfirmed". Every exception, including the one thrown when an identity is missing, is
        /// logged and turns into "unconfirmed", so one failed undo does not stop UndoAll.
        /// </summary>
        private string Undo(LooseApplyOp op, OpEffect effect)
        {
            var source = _source!;
            var rel = op.RelativePath;
            try
            {
                switch (op.Kind)
                {
                    case LooseApplyOpKind.DeleteEntry:
                        // A deleted entry is written back from its saved copy, and CreateNew means
                        // the restore refuses to overwrite anything now at the path.
                        Restore(op, AnchoredReplace.CreateNew);
                        return "restored";
                    case LooseApplyOpKind.WriteFile:
                    case LooseApplyOpKind.CreateLink:
                        // Undoing a write needs the identity this run left; without it, the throw
                        // is caught below and the op stays unconfirmed.
                        var identity = (effect.Identity ?? throw Unplannable()).ToIdentity();
                        // A path that was empty before is cleared by deleting only the object with
                        // that identity; otherwise the saved Before object replaces it.
                        if (op.Before.Type == FolderObjectType.None)
                            source.Delete(rel, identity);
                        else
                            Restore(op, AnchoredReplace.Existing(identity));
                        return "restored";
                    case LooseApplyOpKind.MakeDirectory:
                        // A directory that has gained entries is left in place as "kept", and one
                        // already gone counts as restored.
                        try { source.DeleteEmptyDirectory(rel); return "restored"; }
                        catch (AnchoredPathException e) when (e.Problem == AnchoredPathProblem.NotEmpty) { return "kept"; }
                        catch (AnchoredPathException e) when (e.Problem == AnchoredPathProblem.Missing) { return "restored"; }
                    case LooseApplyOpKind.RemoveDirectory:
                        source.CreateDirectory(rel, op.Mode);
                        return "restored";
                    case LooseApplyOpKind.RenameCaseOnly:
                        {
                            // The rename is reversed only when the object still matches Before,
                            // going from RelativePath back to FromRelativePath, anchored to the
                            // observed identity.
                            var (now, stat) = ObserveNow(source, rel);
                            if (!LooseConflictRules.SameObject(now, op.Before.ToFingerprint()))
                                return "unconfirmed";
                            source.RenameCaseOnly(rel, op.FromRelativePath, AnchoredIdentity.Of(stat));
                            return "restored";
                        }
                    case LooseApplyOpKind.SetExecutable:
                        {
                            // The executable bit is reset only when the file still matches After,
                            // to the value IsExecutable reads from Before.
                            var (now, stat) = ObserveNow(source, rel);
                            if (!LooseConflictRules.SameObject(now, op.After.ToFingerprint()))
                                return "unconfirmed";
                            source.SetExecutable(rel, IsExecutable(op.Before), AnchoredIdentity.Of(stat));
                            return "restored";
                        }
                    default:
                        // An op kind not handled above cannot be undone here and counts as
                        // unconfirmed.
                        return "unconfirmed";
                }
            }
            catch (Exception e)
            {
                _owner._logger.LogWarning(e, "Folder session {SessionId}: could not undo op {OpId} of apply {ApplyId}", _sessionId, op.OpId, _applyId);
                return "unconfirmed";
            }
        }

        /// <summary>Writes <paramref name="op"/>'s Before state back from the pre-Apply object this run saved for it.</summary>
        /// <remarks><paramref name="replace"/> is how the target is cleared: <see cref="AnchoredReplace.CreateNew"/> when
        /// undoing a delete, and the identity this run wrote when undoing a write.</remarks>
        private void Restore(LooseApplyOp op, AnchoredReplace replace)
        {
            // Links are recreated from the recorded target, while files are rewritten from the
            // copy the recovery store holds under the op's OpId, with the Before mode and hash.
            var source = _source!;
            var recovery = _recovery;
            var beforeMode = op.Before.Mode;
            var beforeType = op.Before;
            // TempName must have been set for any op that can be restored; the null-forgiving
            // operator means no check is made here.
            var tempName = op.TempName!;

            if (IsLink(beforeType.Type))
                source.CreateSymlink(op.RelativePath, beforeType.LinkTarget, replace, tempName);
            else
            {
                // The saved stream is disposed when this block ends, after WriteFile has consumed
                // it.
                using var before = recovery.OpenObject(op.OpId);
                source.WriteFile(op.RelativePath, before,
                    new AnchoredWriteOptions(replace, beforeMode, beforeType.Sha256, tempName));
            }
        }

        private void TryAppend(FolderSessionJournalRecord record)
        {
            // Journal the undo as it goes. A failure here is logged and then carried on past.
            try { _context.Append(record); }
            catch (Exception e) { _owner._logger.LogWarning(e, "Folder session {SessionId}: could not journal a step of undoing apply {ApplyId}", _sessionId, _applyId); }
        }

        private static string CodeOf(Exception failure)
        {
            // For path failures the code includes the problem, e.g.
            // "AnchoredPathException.NotEmpty"; other failures use the bare type name, such as
            // "IOException".
            return failure is AnchoredPathException path ? $"{nameof(AnchoredPathException)}.{path.Problem}" : failure.GetType().Name;
        }

        /// <summary>Deletes the temporaries this run still owns.</summary>
        public void SweepTemporaries()
        {
            // Before OpenForReplay or the apply has set both a plan and a source there is nothing
            // to sweep, so the call does nothing.
            if (_plan is null || _source is null) return;
            _owner.SweepTemporaries(_source, _plan, _sessionId);
        }

        private LooseApplyResult Result(LooseApplyOutcome outcome, int applied, int already,
            IReadOnlyList<LooseApplyPreflightItem> items, IReadOnlyList<LooseApplyPreflightItem> unexpected,
            LooseBatchBlock? block, string? message, string? recoveryFolder)
        {
            // The outcome always carries the session's current state, read when the result is
            // built.
            return new LooseApplyResult(outcome, _applyId, applied, already, items, unexpected, block, message,
                recoveryFolder, _context.Session.State);
        }

        private void Report(LooseApplyPhase phase, int done, int total)
            => _progress?.Report(new LooseApplyProgress(phase, done, total));

        /// <summary>
        /// Fingerprints what a path holds now and also returns the raw stat for identity and mode.
        /// </summary>
        private static (LooseObjectFingerprint Print, FolderEntryStat Stat) ObserveNow(IFolderTree tree, string rel)
        {
            var s = tree.Inspect(rel);
            string? sha = null;
            int? mode = null;
            switch (s.Kind)
            {
                case FolderObjectType.None:
                    return (LooseObjectFingerprint.Absent, s);
                case FolderObjectType.Directory:
                    return (DirectoryFingerprint, s);
                case FolderObjectType.Symlink or FolderObjectType.Junction:
                    // Links are compared by kind and target only, with size 0 and no hash.
                    return (new LooseObjectFingerprint(s.Kind, 0, null, null, s.LinkTarget), s);
                // The when clause covers both file kinds, so a cloud placeholder is not opened
                // here and falls through to OtherFingerprint.
                case FolderObjectType.File or FolderObjectType.ExecutableFile when !s.IsCloudPlaceholder:
                {
                    // The read is anchored to the inspected identity, so the bytes hashed belong
                    // to the entry that was inspected.
                    using var stream = tree.OpenRead(rel, AnchoredIdentity.Of(s));
                    sha = Convert.ToHexStringLower(SHA256.HashData(stream));
                    // Mode is left null on Windows, where there are no Unix permission bits to
                    // compare.
                    mode = OperatingSystem.IsWindows() ? null : s.UnixMode & UnixPermissionBits;
                    return (new LooseObjectFingerprint(s.Kind, s.Size, sha, mode, null), s);
                }
            }
            // A name whose observation is not one of the recognized kinds (such as a cloud placeholder)
            // can no longer be the object the plan described.
            return (OtherFingerprint, s);
        }

        /// <summary>A regular file of either flavour.</summary>
        private static bool IsFile(FolderObjectType type) => type is FolderObjectType.File or FolderObjectType.ExecutableFile;

        /// <summary>
        /// Junctions count as links here, so Restore recreates them through CreateSymlink with
        /// their recorded target.
        /// </summary>
        private static bool IsLink(FolderObjectType type) => type is FolderObjectType.Symlink or FolderObjectType.Junction;

        /// <summary>Same byte content: equal hash and size.</summary>
        private static bool SameBytes(LooseObjectFingerprint a, LooseObjectFingerprint b)
            => a.Sha256 is { } sha && string.Equals(sha, b.Sha256, StringComparison.OrdinalIgnoreCase) && a.Size == b.Size;

        /// <summary>Whether the owner's executable bit is set, or, when no mode is recorded, whether it is an executable file.</summary>
        private static bool IsExecutable(ManifestFingerprint f) => f.Mode is { } m ? (m & 0b0_000_000_001_000_000) != 0 : f.Type == FolderObjectType.ExecutableFile;

        /// <summary>
        /// Releases the workspace session and the source, each only when it implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            (_session as IDisposable)?.Dispose();
            (_source as IDisposable)?.Dispose();
        }

        /// <summary>Opens the source for a replay of <paramref name="plan"/>, sweeps the temporaries when asked, and
        /// opens the workspace when it is needed.</summary>
        public LooseBatchBlockKind? OpenForReplay(LooseApplyPlan plan, IReadOnlyDictionary<int, string> lastResults, bool needWorkspace, bool sweep = false)
        {
            // These must be set before Classify and DoneEffect run; _replay also changes how
            // SettleUndoAsync closes the apply.
            _replay = true;
            _plan = plan;
            _lastResults = lastResults;

            // A block from opening the source stops the replay before anything is swept or opened.
            var block = _owner.OpenSource(_context.Manifest, out var source);
            if (block is not null)
                return block;

            _source = source;
            // The sweep needs _source, so it can only run after the source has opened.
            if (sweep)
                SweepTemporaries();

            if (needWorkspace)
            {
                // A workspace block is returned even though the source stays open; Dispose still
                // releases it.
                block = _owner.OpenWorkspace(_context.Paths, _sessionId, out _session);
                if (block is not null)
                    return block;
            }

            return null;
        }

        /// <summary>
        /// Labels every planned op for a replay from what its path holds now, and returns the ops
        /// in OpId order.
        /// </summary>
        public IReadOnlyList<ReplayOp> Classify()
        {
            Debug.Assert(_plan is not null);
            var plan = _plan;

            // Ops are grouped per path under the source's case rule, so on a case-insensitive
            // source "A.txt" and "a.txt" share one group; each group keeps plan order.
            var byPath = new Dictionary<FolderPathKey, List<LooseApplyOp>>(FolderPathComparer.For(_context.Manifest.SourceCaseSensitive));
            foreach (var op in plan.Ops)
            {
                var key = FolderPathKey.From(op.RelativePath);
                if (!byPath.TryGetValue(key, out var list))
                    byPath[key] = list = [];
                list.Add(op);
            }

            var result = new List<ReplayOp>(plan.Ops.Count);
            foreach (var list in byPath.Values)
            {
                (LooseObjectFingerprint Print, FolderEntryStat Stat)? observed;
                try
                {
                    // The last op's spelling of the path is what gets observed.
                    observed = ObserveNow(_source!, list[^1].RelativePath);
                }
                catch (AnchoredPathException e) when (e.Problem == AnchoredPathProblem.InvalidName)
                {
                    // The name cannot be looked up at all any more, so there is no object here.
                    observed = (LooseObjectFingerprint.Absent, FolderEntryStat.Absent);
                }
                catch (Exception e) when (e is AnchoredPathException or AnchoredTargetChangedException or IOException or UnauthorizedAccessException)
                {
                    _owner._logger.LogDebug(e, "Folder session {SessionId}: could not read a target of apply {ApplyId}", _sessionId, _applyId);
                    // A path that cannot be read leaves observed null, which the loop below treats
                    // like an object that matches no op.
                    observed = null;
                }

                // -2 means the object matches no op, -1 means it still matches the first op's
                // Before, and 0 or more is the index of the furthest op whose After holds.
                var completedTo = -2;
                if (observed is { } now)
                {
                    // The furthest op at this path that the current object is the result of.
                    for (var i = list.Count - 1; i >= 0 && completedTo == -2; i--)
                        if (Holds(list[i], now.Print, after: true))
                            completedTo = i;
                    if (completedTo == -2 && Holds(list[0], now.Print, after: false))
                        completedTo = -1; // nothing here has run yet
                }

                // An unreadable or unmatched path gives every op of the group the Absent stat.
                var stat = observed is { } o ? o.Stat : FolderEntryStat.Absent;
                for (var i = 0; i < list.Count; i++)
                {
                    // When the object matches no op, the first op's outcome is unknown and the rest have not run.
                    var state = completedTo == -2
                        ? i == 0 ? LooseReplayOpState.Unknown : LooseReplayOpState.NotStarted
                        : i <= completedTo ? LooseReplayOpState.Done : LooseReplayOpState.NotStarted;
                    result.Add(new(list[i], state, stat));
                }
            }

            // Results are re-sorted by OpId, so dictionary order does not matter to callers.
            result.Sort((x, y) => x.Op.OpId.CompareTo(y.Op.OpId));
            return result;
        }

        /// <summary>Whether the current object at an op's path is the outcome it left, and the name's own case spelling holds too.</summary>
        private bool Holds(LooseApplyOp op, LooseObjectFingerprint now, bool after)
        {
            var state = after ? op.After : op.Before;
            if (!LooseConflictRules.SameObject(now, state.ToFingerprint()))
                return false;

            // For a case-only rename the content check is not enough, because both spellings name
            // the same object on a case-insensitive source.
            if (op.Kind != LooseApplyOpKind.RenameCaseOnly || op.FromRelativePath is not { } from)
                return true;

            var (spelt, other) = after ? (op.RelativePath, from) : (from, op.RelativePath);
            // The expected spelling must be listed and the other must not; an unreadable folder
            // gives null, which fails both checks.
            return IsListed(spelt) is true && IsListed(other) is false;
        }

        /// <summary>Whether the parent folder lists a child whose name is exactly the given spelling.</summary>
        /// <remarks>Enumerated rather than looked up: a lookup is as case-blind on a case-insensitive filesystem as the
        /// name itself.</remarks>
        private bool? IsListed(string rel)
        {
            var parent = LooseApplyOp.ParentOf(rel);
            // Both the child name and every listed name go through GitPathOf before an ordinal
            // comparison, so only the exact spelling counts.
            var child = FolderSnapshotContext.GitPathOf(rel[(rel.LastIndexOf('/') + 1)..]);
            var folder = parent.Length == 0 ? _source!.Root : Path.Combine(_source!.Root, parent.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                return Directory
                    .EnumerateFileSystemEntries(folder, "*", FolderListing)
                    .Any(p => string.Equals(
                        FolderSnapshotContext.GitPathOf(Path.GetFileName(p)), child, StringComparison.Ordinal));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Null means the folder could not be listed, which is different from a name that
                // is simply not listed.
                return null;
            }
        }

        /// <summary>What an op that did run left behind.</summary>
        private OpEffect DoneEffect(ReplayOp r)
        {
            // A recorded "already" or "kept" is carried over; a missing or any other recorded
            // result counts as "applied".
            _ = _lastResults!.TryGetValue(r.Op.OpId, out var recorded);
            var result = recorded is "already" or "kept" ? recorded : "applied";
            var stat = r.Stat;
            // Mode is kept only for files off Windows, masked to permission bits, and stays null
            // when the stat has no Unix mode.
            var mode = IsFile(stat.Kind) && !OperatingSystem.IsWindows()
                ? stat.UnixMode is { } raw ? raw & UnixPermissionBits : (int?)null
                : null;
            return new OpEffect(result, stat.Exists ? LooseApplyIdentity.Of(r.Stat) : null, false, mode, false);
        }
    }
}
