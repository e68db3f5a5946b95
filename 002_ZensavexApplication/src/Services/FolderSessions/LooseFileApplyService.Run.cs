/*
 * Turns the checked changes of a folder session into an ordered plan of file-system operations,
 * carries it out, and records how it went. BuildPlan walks the items the check let through,
 * Transition and Create turn each into drafts, AddFoldersOnTheWay adds the parent folders to make
 * and the emptied folders to take away, and the plan is then ordered and refused if two operations
 * collide. WriteAsync runs the plan's operations in order and journals each one. On the first
 * failure it hands over to rollback; otherwise FinishAsync writes the manifest records and ends
 * the apply. The run shares _context, _plan, _items and _recovery across these steps, and
 * EndQuietlyAsync ends an apply that cannot be finished normally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;

using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

internal sealed partial class LooseFileApplyService : ILooseFileApplyService
{
    /// <summary>The run being carried out: the session, the request, what the check said,
    /// and what it has written so far.</summary>
    private sealed partial class ApplyRun : IDisposable
    {
        /// <summary>Ends the apply's operation and gives the lease back, so nothing is left waiting
        /// on the anchoring window. For a try that fails before its first step, when there is
        /// nothing to recover.</summary>
        private async Task EndQuietlyAsync(string outcome)
        {
            // Nothing is open to end unless the session is still Applying and this run holds the
            // lease, so a second call, or one after the store has moved on, does nothing.
            if (_context.Session.State != FolderSessionState.Applying || !_context.HoldsLease)
            {
                return;
            }

            try
            {
                // The second argument is the slot FinishAsync fills with whether anything is left
                // in the session; it is always true here.
                await _owner._store.CompleteApplyAsync(_context, new FolderSessionApplyCompletion(outcome, true));
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the exception that brought the caller
                // here is still the one that surfaces.
                _owner._logger.LogWarning(e,
                    "Folder session {SessionId}: could not end apply {ApplyId}; it is settled at the next start",
                    _sessionId, _applyId);
            }
        }

        /// <summary>Settles the changes that can be carried out into writes, ordered so that none of
        /// them finds another in the way.</summary>
        private LooseApplyPlan BuildPlan(FolderChange[] changes, IReadOnlyDictionary<string, SourceObservation> observed)
        {
            // planItems gets one entry for every item the apply covers, including items with
            // nothing to write, because FinishAsync builds one manifest record from each entry.
            var planItems = new List<LooseApplyPlanItem>();
            // Every draft still has OpId -1 when it is handed to LooseApplyPlan.Order.
            var drafts = new List<LooseApplyOp>();

            // The index i is used for _items, _request.Items and changes alike, so all three must
            // list the items in the same order.
            for (var i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                var status = item.Verdict.Status;
                // Only Safe, AlreadyApplied and Conflict items enter the plan. Every other verdict
                // gets neither a plan item nor an operation. Forced is true only for a Conflict
                // whose request item set ForceOverwrite.
                if (status is FolderChangeConflict.Safe or FolderChangeConflict.AlreadyApplied or FolderChangeConflict.Conflict)
                {
                    var session = item.Session;
                    // Kind is read with !.Value, so every item with one of these statuses must
                    // carry a kind. SessionBlobId stays null when there is no change at that
                    // index.
                    planItems.Add(new LooseApplyPlanItem
                    {
                        Index = i, RelativePath = item.RelativePath, OriginalPath = item.OriginalRelativePath, Kind = item.Kind!.Value,
                        Status = status, Forced = status == FolderChangeConflict.Conflict && _request.Items[i].ForceOverwrite,
                        SessionBlobId = changes[i]?.NewBlobId, Session = ManifestFingerprint.From(session),
                    });

                    // An already-applied item keeps its plan entry, so the manifest still records
                    // it, but gets no operations.
                    if (status == FolderChangeConflict.AlreadyApplied)
                    {
                        continue;
                    }

                    var from = item.OriginalRelativePath;
                    // A non-null original path marks a rename, so both the old and the new path
                    // must have been observed by the check. Observed throws otherwise.
                    if (from != null)
                    {
                        var before = Observed(observed, from);
                        // A case-only rename is one RenameCaseOnly op onto the new spelling that
                        // keeps the old fingerprint. Transition then compares that same old
                        // observation with the session's object and adds a content op at the new
                        // path only if they differ.
                        if (item.RenameOperation == LooseRenameOperation.RenameCaseOnly)
                        {
                            drafts.Add(Draft(i, LooseApplyOpKind.RenameCaseOnly, item.RelativePath, before, before.Fingerprint,
                                null, false) with { FromRelativePath = from });
                            Transition(drafts, i, item.RelativePath, before, session, from);
                        }
                        else
                        {
                            // Any other rename is two transitions: the old path goes to absent,
                            // and the new path goes from what was observed there to the session's
                            // object.
                            Transition(drafts, i, from, before, LooseObjectFingerprint.Absent, null);
                            Transition(drafts, i, item.RelativePath, Observed(observed, item.RelativePath), session, null);
                        }
                    }
                    else
                    {
                        Transition(drafts, i, item.RelativePath, Observed(observed, item.RelativePath), session, null);
                    }
                }
            }

            // Folder ops are added before ordering, so they are sorted together with the item ops.
            // The overlap check runs on the ordered list, and a collision throws before anything
            // is written.
            AddFoldersOnTheWay(drafts);
            var ops = LooseApplyPlan.Order(drafts, _applyId);
            RequireNoOverlap(ops);

            return new LooseApplyPlan
            {
                SchemaVersion = 1, ApplyId = _applyId, SessionId = _sessionId, CreatedAt = DateTime.UtcNow,
                CanRenameWithoutReplacing = _source.ProbeCapabilities().CanRenameWithoutReplacing,
                Items = planItems, Ops = ops,
            };
        }

        /// <summary>
        /// A path the check never observed makes the whole plan fail instead of being written
        /// without a recorded before-state.
        /// </summary>
        private static SourceObservation Observed(IReadOnlyDictionary<string, SourceObservation> observed, string rel)
            => observed.TryGetValue(rel, out var observation)
                ? observation
                : throw new InvalidOperationException("The check before an apply did not read a path the apply would write.");

        /// <summary>How one thing gets from what is there to what is wanted of it, or nothing at all when
        /// it is already that; and <paramref name="movedFrom"/> names what it has to be moved out
        /// of first when its name has changed rather than just what is in it.</summary>
        private void Transition(
            List<LooseApplyOp> drafts, int item, string rel, SourceObservation before, LooseObjectFingerprint after, string? movedFrom)
        {
            var fingerprint = before.Fingerprint;
            // If the path already holds the wanted object, no op is added. For example, a rename
            // target that already has the session's content adds nothing beyond the rename.
            if (LooseConflictRules.SameObject(fingerprint, after))
            {
                return;
            }

            switch (fingerprint.Type)
            {
                // An empty path only needs creating.
                case FolderObjectType.None:
                    Create(drafts, item, rel, after);
                    break;

                case FolderObjectType.File:
                case FolderObjectType.Symlink:
                case FolderObjectType.Submodule:
                case FolderObjectType.Other:
                    // A non-folder entry that must go, or must become a folder, is first deleted
                    // with a recovery copy (Remove phase). The folder is then created if one is
                    // wanted.
                    if (after.IsAbsent || after.Type == FolderObjectType.Directory)
                    {
                        drafts.Add(Draft(item, LooseApplyOpKind.DeleteEntry, rel, before, LooseObjectFingerprint.Absent,
                            null, true) with { FromRelativePath = movedFrom });
                        if (!after.IsAbsent)
                        {
                            Create(drafts, item, rel, after);
                        }

                        break;
                    }

                    {
                        LooseApplyOp op;
                        // When both sides are files with the same bytes and the entry has at most
                        // one hard link, the op is RenameCaseOnly, with no mode and no recovery
                        // copy, rather than a rewrite.
                        if (IsFile(fingerprint.Type) && IsFile(after.Type) && SameBytes(fingerprint, after)
                            && before.Stat.LinkCount <= 1)
                        {
                            op = Draft(item, LooseApplyOpKind.RenameCaseOnly, rel, before, after,
                                null, false);
                        }
                        else if (!IsFile(after.Type))
                        {
                            // Here the target is neither a file, a folder nor absent. Only a
                            // symlink can be written, with a recovery copy of what it replaces;
                            // any other target type refuses the plan.
                            op = IsLink(after.Type)
                                ? Draft(item, LooseApplyOpKind.WriteFile, rel, before, after,
                                    null, true)
                                : throw new InvalidOperationException(
                                    "A change the check let through can't be carried out as it stands, so Zensavex wrote nothing.");
                        }
                        else
                        {
                            // File over file takes the mode from ModifiedMode of the old and new
                            // modes. A file replacing a symlink, submodule or other entry takes
                            // only the permission bits of the session's mode.
                            var mode = IsFile(fingerprint.Type)
                                ? ModifiedMode(fingerprint.UnixMode, after.UnixMode)
                                : after.UnixMode & UnixPermissionBits;
                            op = Draft(item, LooseApplyOpKind.WriteFile, rel, before, after,
                                mode, true);
                        }

                        // movedFrom is carried on the op, so SaveCopy reads the recovery copy from
                        // the path the entry is leaving.
                        drafts.Add(op with { FromRelativePath = movedFrom });

                        break;
                    }

                case FolderObjectType.Directory:
                    // An existing folder is removed in the RemoveFolders phase, keeping its own
                    // permission bits and no recovery copy. Whatever replaces it is created
                    // afterwards.
                    drafts.Add(Draft(item, LooseApplyOpKind.RemoveDirectory, rel, before, LooseObjectFingerprint.Absent,
                        before.Stat.UnixMode & UnixPermissionBits, false));
                    if (!after.IsAbsent)
                    {
                        Create(drafts, item, rel, after);
                    }

                    break;

                default:
                    // An observed type outside the known cases refuses the plan.
                    throw new InvalidOperationException(
                        "A change the check let through can't be carried out as it stands, so Zensavex wrote nothing.");
            }
        }

        /// <summary>Creates what the change wants at <paramref name="rel"/>, where nothing stands.</summary>
        private void Create(List<LooseApplyOp> drafts, int? item, string rel, LooseObjectFingerprint after)
        {
            // A synthetic absent observation gives the draft an absent before-fingerprint and no
            // before-identity, so the write counts as creating something new.
            var absent = new SourceObservation(LooseObjectFingerprint.Absent, FolderEntryStat.Absent);
            // A folder takes the session folder's permission bits, or null when the session has no
            // folder there. Files and symlinks keep the permission bits of the target's mode.
            // Submodules and other entries get no mode, and none of these creations keeps a
            // recovery copy.
            drafts.Add(after.Type switch
            {
                FolderObjectType.Directory => Draft(item, LooseApplyOpKind.MakeDirectory, rel, absent, after,
                    SessionFolderMode(rel), false),
                FolderObjectType.File or FolderObjectType.Symlink => Draft(item, LooseApplyOpKind.WriteFile, rel, absent, after,
                    after.UnixMode & UnixPermissionBits, false),
                FolderObjectType.Submodule or FolderObjectType.Other => Draft(item, LooseApplyOpKind.WriteFile, rel, absent, after,
                    null, false),
                _ => throw new InvalidOperationException(
                    "A change the check let through can't be carried out as it stands, so Zensavex wrote nothing."),
            });
        }

        /// <summary>
        /// The phase follows from the kind alone: DeleteEntry goes to Remove, RemoveDirectory to
        /// RemoveFolders, and every other kind to Create. An op with no item index is marked
        /// Implicit, meaning the run added it itself.
        /// </summary>
        private static LooseApplyOp Draft(int? item, LooseApplyOpKind kind, string rel,
            SourceObservation before, LooseObjectFingerprint after, int? mode, bool copy)
            => new()
            {
                OpId = -1,
                Phase = kind switch
                {
                    LooseApplyOpKind.DeleteEntry => LooseApplyOpPhase.Remove,
                    LooseApplyOpKind.RemoveDirectory => LooseApplyOpPhase.RemoveFolders,
                    _ => LooseApplyOpPhase.Create,
                },
                Kind = kind, RelativePath = rel, Item = item,
                Before = ManifestFingerprint.From(before.Fingerprint),
                BeforeIdentity = before.Stat.Exists ? LooseApplyIdentity.Of(before.Stat) : null,
                After = ManifestFingerprint.From(after), Mode = mode, RecoveryCopy = copy, Implicit = item is null,
            };

        /// <summary>The folders the run makes on the way to its writes, and the folders it takes away
        /// once a removal leaves them behind while the session no longer has them.</summary>
        private void AddFoldersOnTheWay(List<LooseApplyOp> drafts)
        {
            // These three sets hold paths already planned as made, as removed and as vacated by a
            // delete. They use _comparer, so path matching follows its rules.
            var existing = Keys(drafts.Where(o => o.Kind == LooseApplyOpKind.MakeDirectory));
            var removing = Keys(drafts.Where(o => o.Kind == LooseApplyOpKind.RemoveDirectory));
            var vacated = Keys(drafts.Where(o => o.Kind == LooseApplyOpKind.DeleteEntry));

            // Every folder a write goes into is made first, unless it is already there.
            var writes = drafts.Where(o => o.Kind is
                LooseApplyOpKind.WriteFile or LooseApplyOpKind.WriteFile or LooseApplyOpKind.WriteFile).ToList();
            var toCreate = new List<LooseApplyOp>();
            // wantedMade collects every ancestor of a write, and the write's own path. The removal
            // pass below never takes any of them away.
            var wantedMade = new HashSet<FolderPathKey>(_comparer);
            foreach (var op in writes)
            {
                // Ancestors are walked from the top down. For example, "a/b/c.txt" checks "a" and
                // then "a/b".
                var parts = op.RelativePath.Split('/');
                // Once one ancestor is known to be made by the plan, every deeper folder cannot
                // exist on disk yet. It is planned without inspecting the source.
                var nothingInWay = false;
                for (var depth = 1; depth < parts.Length; depth++)
                {
                    var up = string.Join('/', parts.Take(depth));
                    var upKey = FolderPathKey.From(up);
                    wantedMade.Add(upKey);
                    if (existing.Contains(upKey))
                    {
                        nothingInWay = true;
                        continue;
                    }

                    if (!nothingInWay)
                    {
                        // An existing folder that no op removes needs nothing, and the walk goes
                        // one level deeper. A folder the plan removes cannot take a write under
                        // it, so the plan is refused.
                        var stat = _source.Inspect(up);
                        if (stat.Kind == FolderObjectType.Directory)
                        {
                            if (!removing.Contains(upKey))
                            {
                                continue;
                            }

                            throw Unplannable();
                        }

                        // A non-folder entry in the way refuses the plan, unless a DeleteEntry
                        // clears it first. A folder is then made where that entry stood.
                        if (stat.Exists && !vacated.Contains(upKey))
                        {
                            throw Unplannable();
                        }
                    }

                    // Marking the folder as made stops later writes under it from adding it again.
                    existing.Add(upKey);
                    nothingInWay = true;
                    toCreate.Add(new LooseApplyOp
                    {
                        OpId = -1, Phase = LooseApplyOpPhase.Create, Kind = LooseApplyOpKind.MakeDirectory, RelativePath = up,
                        Before = ManifestFingerprint.From(LooseObjectFingerprint.Absent),
                        After = ManifestFingerprint.From(DirectoryFingerprint),
                        Mode = SessionFolderMode(up), RecoveryCopy = false, Implicit = true,
                    });
                }

                wantedMade.Add(FolderPathKey.From(op.RelativePath));
            }

            // The implicit folder creations join the drafts only after every write has been
            // walked.
            drafts.AddRange(toCreate);

            // The second pass walks from each removal upward. It adds a RemoveDirectory for every
            // parent folder the session lacks, that no write needs, and that is a folder on the
            // source. ToList takes a snapshot because the loop adds to drafts.
            foreach (var op in drafts.Where(o => o.Kind is
                LooseApplyOpKind.DeleteEntry or LooseApplyOpKind.RemoveDirectory).ToList())
            {
                var parts = op.RelativePath.Split('/');
                for (var depth = parts.Length - 1; depth >= 1; depth--)
                {
                    var up = string.Join('/', parts.Take(depth));
                    var upKey = FolderPathKey.From(up);
                    // A folder already being removed is skipped, and the climb continues to its
                    // parent.
                    if (removing.Contains(upKey))
                    {
                        continue;
                    }

                    // The climb stops at the first folder a write needs or the session still has,
                    // so no higher folder is removed either.
                    if (wantedMade.Contains(upKey) || !SessionLacks(up))
                    {
                        break;
                    }

                    FolderEntryStat stat;
                    try
                    {
                        stat = _source.Inspect(up);
                    }
                    catch (AnchoredPathException)
                    {
                        break;
                    }

                    // An entry that is not a folder ends the climb too.
                    if (stat.Kind != FolderObjectType.Directory)
                    {
                        break;
                    }

                    // Recording the removal stops sibling removals from planning the same folder
                    // twice.
                    removing.Add(upKey);
                    drafts.Add(new LooseApplyOp
                    {
                        OpId = -1, Phase = LooseApplyOpPhase.RemoveFolders, Kind = LooseApplyOpKind.RemoveDirectory, RelativePath = up,
                        Before = ManifestFingerprint.From(DirectoryFingerprint), BeforeIdentity = LooseApplyIdentity.Of(stat),
                        After = ManifestFingerprint.From(LooseObjectFingerprint.Absent),
                        Mode = stat.UnixMode & UnixPermissionBits, RecoveryCopy = false, Implicit = true,
                    });
                }
            }
        }

        /// <summary>
        /// The keys use _comparer, so two paths it treats as equal count as the same folder.
        /// </summary>
        private HashSet<FolderPathKey> Keys(IEnumerable<LooseApplyOp> ops)
        {
            var keys = new HashSet<FolderPathKey>(_comparer);
            foreach (var op in ops)
            {
                keys.Add(FolderPathKey.From(op.RelativePath));
            }

            return keys;
        }

        /// <summary>
        /// A missing session root means the session lacks everything. Any other anchored failure
        /// counts as the session having the path, which keeps the folder.
        /// </summary>
        private bool SessionLacks(string rel)
        {
            try
            {
                var stat = _session.Inspect(rel);
                return !stat.Exists;
            }
            catch (AnchoredPathException e) when (e.Problem == AnchoredPathProblem.RootMissing)
            {
                return true;
            }
            catch (AnchoredPathException)
            {
                return false;
            }
        }

        /// <summary>
        /// No mode is returned when the session has no folder at the path or it cannot be
        /// inspected.
        /// </summary>
        private int? SessionFolderMode(string rel)
        {
            try
            {
                var stat = _session.Inspect(rel);
                return stat.Kind == FolderObjectType.Directory ? stat.UnixMode & UnixPermissionBits : null;
            }
            catch (AnchoredPathException)
            {
                return null;
            }
        }

        /// <summary>Refuses a plan in which two operations of the same phase land on the same path;
        /// case-only renames are told apart from the other operations on their path.</summary>
        private void RequireNoOverlap(IReadOnlyList<LooseApplyOp> ops)
        {
            // The key is phase, whether the op is a case-only rename, and path. A case-only rename
            // and the content write that follows it at the new path can therefore share a path
            // within the Create phase.
            var seen = new HashSet<(LooseApplyOpPhase, bool, FolderPathKey)>(new OverlapKeyComparer(_comparer));
            foreach (var op in ops)
            {
                if (!seen.Add((op.Phase, op.Kind == LooseApplyOpKind.RenameCaseOnly, FolderPathKey.From(op.RelativePath))))
                {
                    throw new InvalidOperationException(
                        "Two of the changes to bring back land on the same path, so Zensavex won't write them.");
                }
            }
        }

        /// <summary>
        /// One shared refusal is used wherever a plan or op turns out to be impossible as it
        /// stands.
        /// </summary>
        private static InvalidOperationException Unplannable()
            => new("A change the check let through can't be carried out as it stands, so Zensavex wrote nothing.");

        private long SaveCopy(LooseApplyOp op)
        {
            // The copy is read from where the entry stands before the op, which is the old path
            // for a move.
            var rel = op.FromRelativePath ?? op.RelativePath;
            var identity = (op.BeforeIdentity ?? throw Unplannable()).ToIdentity();
            // The op id is recorded as copied before the save is attempted.
            _copied.Add(op.OpId);
            // For a link, the target itself is kept rather than file bytes. The link must still
            // have the recorded identity and target, or the op fails as changed. Links report 0,
            // while files return what SaveFile returns.
            if (IsLink(op.Before.Type))
            {
                var stat = _source.Inspect(rel);
                if (!identity.Matches(stat) || !string.Equals(stat.LinkTarget, op.Before.LinkTarget, StringComparison.Ordinal))
                {
                    throw new AnchoredTargetChangedException(rel);
                }

                _recovery.SaveLink(op.OpId, op.RelativePath, op.Before, identity);
                return 0;
            }

            return _recovery.SaveFile(op.OpId, _source, rel, identity, op.Before);
        }

        /// <summary>
        /// A fresh run carries out every op in the plan with nothing done yet.
        /// </summary>
        public Task<LooseApplyResult> WriteAsync() => WriteAsync(_plan.Ops, []);

        /// <summary>Carries out the given operations and journals what each did, finishing the apply
        /// once every one has taken, or rolling back the ones already done on the first that
        /// can't. <paramref name="done"/> carries over the operations carried out before.</summary>
        private async Task<LooseApplyResult> WriteAsync(
            IReadOnlyList<LooseApplyOp> toRun, List<(LooseApplyOp Op, OpEffect Effect)> done)
        {
            var plan = _plan;
            var batch = new List<FolderSessionJournalRecord>();
            LooseApplyOp? failedOp = null;
            Exception? failure = null;

            // Progress counts against every op in the plan, so a run continuing from earlier work
            // starts at done.Count.
            Report(LooseApplyPhase.Writing, done.Count, plan.Ops.Count);
            foreach (var op in toRun)
            {
                OpEffect effect;
                try
                {
                    // LooseApplySimulatedCrashException is let through the filter. It leaves this
                    // method without rollback or journaling; every other exception stops the loop
                    // and records the failed op.
                    _owner.BeforeOperation?.Invoke(op);
                    effect = Execute(op, true);
                }
                catch (Exception e) when (e is not LooseApplySimulatedCrashException)
                {
                    failedOp = op;
                    failure = e;
                    break;
                }

                done.Add((op, effect));
                // NonAtomic is journaled as true, or as null rather than false.
                batch.Add(new LooseOpDoneJournalRecord(_applyId, op.OpId, effect.Result, effect.Identity,
                    effect.NonAtomic ? true : null));
                // The batch is flushed only after an op that changed something. Records of
                // unchanged ops wait for the next flush or the final one.
                if (effect.Changed)
                {
                    // A journal failure stops the run with failedOp still null. The op that just
                    // ran is already in done, so rollback covers it.
                    var flushFailure = Flush(batch);
                    if (flushFailure != null)
                    {
                        failure = flushFailure;
                        break;
                    }
                }

                Report(LooseApplyPhase.Writing, done.Count, plan.Ops.Count);
            }

            if (failure == null)
            {
                // Any records left after the last changing op are flushed here.
                var flushFailure = Flush(batch);
                if (flushFailure != null)
                {
                    failure = flushFailure;
                }
            }

            if (failure != null)
            {
                // Rollback receives the failure, the op that failed (null when the journal
                // failed), and everything carried out so far.
                return await RollbackAfterFailureAsync(failure, failedOp, done);
            }

            _owner.AfterStep?.Invoke(LooseApplyStep.Written);
            return await FinishAsync(done);
        }

        private Exception? Flush(List<FolderSessionJournalRecord> records)
        {
            // An empty batch is a success with nothing to append.
            if (records.Count == 0)
            {
                return null;
            }

            try
            {
                // The batch is handed over as a copy and cleared only on success. After a failure
                // the records are still there.
                _context.AppendBatch(records.ToList());
                records.Clear();
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>The identity the entry an operation replaces must still have.</summary>
        private AnchoredIdentity IdentityOf(LooseApplyOp op)
            => Identities.TryGetValue(FolderPathKey.From(op.RelativePath), out var identity)
                ? identity
                : (op.BeforeIdentity ?? throw Unplannable()).ToIdentity();

        /// <summary>What an operation replaces: nothing for a path that was absent, otherwise the
        /// entry with the identity it must still have.</summary>
        private AnchoredReplace ReplaceFor(LooseApplyOp op)
            => op.Before.Type == FolderObjectType.None
                ? AnchoredReplace.CreateNew
                : AnchoredReplace.Existing(IdentityOf(op));

        /// <summary>Records in the manifest how each change came out, ends the apply and reports
        /// the result.</summary>
        private async Task<LooseApplyResult> FinishAsync(List<(LooseApplyOp Op, OpEffect Effect)> done)
        {
            var plan = _plan;
            // The manifest records key on the item index, so `changed` holds the item indexes of
            // the operations that changed something.
            var changed = done.Where(pair => pair.Effect.Result is not null && pair.Op.Item is not null)
                .Select(pair => pair.Op.Item!.Value).ToHashSet();
            // Every record of this apply shares one timestamp.
            var at = DateTime.UtcNow;
            // Each plan item becomes Applied if any of its ops produced a result, and
            // AlreadyApplied otherwise. For example, with three items where ops changed items 0
            // and 2, applied is 2 and already is 1.
            var records = plan.Items.Select(item => new ManifestAppliedChange
            {
                ApplyId = _applyId, RelativePath = item.RelativePath, OriginalPath = item.OriginalPath,
                Kind = item.Kind, Forced = item.Forced, SessionBlobId = item.SessionBlobId, ResultFingerprint = item.Session,
                Result = changed.Contains(item.Index) ? ManifestAppliedResult.Applied : ManifestAppliedResult.AlreadyApplied, At = at,
            }).ToList();
            var applied = records.Count(r => r.Result == ManifestAppliedResult.Applied);
            var already = records.Count - applied;

            try
            {
                // The manifest update and its done record are skipped when the manifest already
                // holds a record with exactly this timestamp.
                if (!_context.Manifest.AppliedChanges.Any(r => r.At == at))
                {
                    await _context.UpdateManifestAsync(
                        m => m with { AppliedChanges = records },
                        new LooseApplyDoneJournalRecord(_applyId, applied, already));

                    _owner.AfterStep?.Invoke(LooseApplyStep.Recorded);
                }

                // Whether anything is left in the session decides how the apply ends. A replayed
                // run confirms recovery, and a fresh run completes with outcome "Applied".
                var anythingLeft = await _owner.AnythingLeftAsync(_sessionId);
                if (_replay)
                {
                    await _owner._store.ConfirmRecoveredAsync(_context, null, !anythingLeft);
                }
                else
                {
                    await _owner._store.CompleteApplyAsync(_context, new FolderSessionApplyCompletion("Applied", anythingLeft));
                }
            }
            catch (Exception e) when (e is not LooseApplySimulatedCrashException)
            {
                // The writes stay in place. The failure to record them is logged, the apply is
                // ended quietly, and the exception is rethrown.
                _owner._logger.LogWarning(e,
                    "Folder session {SessionId}: apply {ApplyId} wrote every change, but recording it failed",
                    _sessionId, _applyId);
                await EndQuietlyAsync("Applied");
                throw;
            }

            // The recovery folder is reported only when at least one op kept a recovery copy.
            return Result(LooseApplyOutcome.Applied, applied, already, _items, [],
                null, null, plan.Ops.Any(o => o.RecoveryCopy) ? _recovery.Folder : null);
        }
    }
}
