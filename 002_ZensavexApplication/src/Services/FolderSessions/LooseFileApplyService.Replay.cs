/*
 * Recovers a folder session whose loose-file apply was interrupted. ReplayCoreAsync opens the
 * session for recovery, and LoadReplay rebuilds the apply's plan and the last journaled result of
 * each operation from the journal. An ApplyRun then either finishes or rolls back those
 * operations. An apply with no saved recovery record counts as having written nothing, so only its
 * recovery folder is removed and the session goes back to review. A problem reading the journal or
 * plan, or a block reported when the run opens, leaves the session needing recovery. After a
 * replay, temporary files the plan names are swept from the original folder, and
 * SweepInterruptedTemporaries does the same sweep on its own.
 */
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

// Finishing and rolling back an interrupted apply, and the state one apply run works with.
internal sealed partial class LooseFileApplyService : ILooseFileApplyService
{
    private static readonly LooseObjectFingerprint DirectoryFingerprint =
        new(FolderObjectType.Directory, 0, null, null, null);
    private static readonly LooseObjectFingerprint OtherFingerprint =
        new(FolderObjectType.Other, 0, null, null, null);

    /// <summary>
    /// Lists one folder level without the "." and ".." entries. Skipping no attributes keeps hidden
    /// and system entries, which the default options leave out, and inaccessible entries raise
    /// errors instead of being dropped.
    /// </summary>
    private static readonly EnumerationOptions FolderListing = new()
    {
        AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false,
        RecurseSubdirectories = false, ReturnSpecialDirectories = false
    };

    /// <summary>
    /// Returns StoppedBeforeWriting when there is nothing to recover or nothing was written, and
    /// NeedsRecovery when the apply can't be replayed. Otherwise it returns what finishing (finish
    /// true) or rolling back produces. The context is disposed on every path, including thrown
    /// exceptions.
    /// </summary>
    private async Task<LooseApplyResult> ReplayCoreAsync(
        Guid sessionId, bool finish, IProgress<LooseApplyProgress>? progress)
    {
        // CancellationToken.None is passed, so no caller token can cancel opening the session.
        var context = await _store.OpenAsync(sessionId, FolderSessionLeasePurpose.Recover, CancellationToken.None);
        try
        {
            if (!NeedsApplyRecovery(context.Session))
            {
                return new LooseApplyResult(LooseApplyOutcome.StoppedBeforeWriting, null, 0, 0,
                    Array.Empty<LooseApplyPreflightItem>(), Array.Empty<LooseApplyPreflightItem>(),
                    null, NothingToRecoverMessage, null, context.Session.State);
            }

            // Problems are checked before anything is deleted or replayed, so an unreadable
            // journal or plan leaves every file on disk as it was.
            var replay = LoadReplay(context.Manifest, context.Paths);
            // The recovery folder path goes back in a NeedsRecovery result; it is null when no
            // apply id was found.
            var folder = replay.ApplyId is { } named ? context.Paths.RecoveryFor(named) : null;
            if (replay.Problem != null)
            {
                return Stayed(context, replay.ApplyId, replay.Problem, folder);
            }

            // ApplyRun's constructor reads this id, so it must be set before the run is built
            // below.
            context.ApplyId = replay.ApplyId;

            // An apply that wrote nothing only leaves its recovery folder behind.
            if (!replay.WroteAnything)
            {
                // ApplyId is non-null here, because LoadReplay returns no id only together with a
                // problem, which was handled above.
                var store = new LooseApplyRecoveryStore(context.Paths, replay.ApplyId!.Value, _fileSystem);
                try
                {
                    // The ids the store reports as copied are handed to DeleteUnused. A false
                    // return or an I/O or access error is only logged and does not stop the
                    // session from being confirmed as recovered.
                    if (!store.DeleteUnused(store.CopiedOpIds()))
                    {
                        _logger.LogWarning(
                            "Folder session {SessionId}: could not remove the recovery folder of apply {ApplyId}, which wrote nothing", sessionId, replay.ApplyId);
                    }
                }
                catch (Exception swallowed) when (swallowed is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(
                        swallowed, "Folder session {SessionId}: could not remove the recovery folder of apply {ApplyId}, which wrote nothing", sessionId, replay.ApplyId);
                }

                await _store.ConfirmRecoveredAsync(context, null, false, null);
                _logger.LogInformation(
                    "Folder session {SessionId}: apply {ApplyId} had written nothing; back to review", sessionId, replay.ApplyId);
                return new LooseApplyResult(LooseApplyOutcome.StoppedBeforeWriting, replay.ApplyId, 0, 0,
                    Array.Empty<LooseApplyPreflightItem>(), Array.Empty<LooseApplyPreflightItem>(), null,
                    NothingWrittenMessage, null, context.Session.State);
            }

            // The run gets a request with no items, since replay works from the stored plan and
            // journaled results rather than a selection.
            using (var ownership = new ApplyRun(this, context, new LooseApplyRequest(sessionId, Array.Empty<LooseApplyRequestItem>()), progress))
            {
                // A non-null block means the run will not replay; the session is left needing
                // recovery, with the block's description as the message.
                var blocked = ownership.OpenForReplay(replay.Plan!, replay.LastResults, finish, true);
                if (blocked != null)
                {
                    return Stayed(context, replay.ApplyId, Describe(blocked.Value), folder);
                }

                var crashed = false;
                try
                {
                    var ops = ownership.Classify();
                    return finish ? await ownership.FinishInterruptedAsync(ops) : await ownership.RollBackInterruptedAsync(ops);
                }
                catch (LooseApplySimulatedCrashException)
                {
                    // After a simulated crash the temporaries are left in place and the exception
                    // propagates, so the disk keeps the state that crash produced.
                    crashed = true;
                    throw;
                }
                finally
                {
                    if (!crashed)
                    {
                        // On success or on any other exception, the plan's temporary files are
                        // swept before the using block disposes the run.
                        ownership.SweepTemporaries();
                    }
                }
            }
        }
        finally
        {
            await context.DisposeAsync();
        }
    }

    /// <summary>
    /// Reports an apply that was left untouched: outcome NeedsRecovery, zero counts, no items, the
    /// given message and recovery folder, and the session's current state.
    /// </summary>
    private LooseApplyResult Stayed(
        FolderSessionContext context, Guid? applyId, string message, string? folder)
    {
        _logger.LogInformation(
            "Folder session {SessionId}: apply {ApplyId} was neither finished nor rolled back; it still needs recovery", context.Session.Id, applyId);
        return new LooseApplyResult(LooseApplyOutcome.NeedsRecovery, applyId, 0, 0,
            Array.Empty<LooseApplyPreflightItem>(), Array.Empty<LooseApplyPreflightItem>(), null, message,
            folder, context.Session.State);
    }

    // Which apply a record stopped in, if one is: a running apply, or the recovery the manifest
    // names when no apply is active.
    private static Guid? RecoveredApplyId(FolderSessionManifest manifest)
    {
        // Only a loose-file apply counts as active. An active apply of another kind yields null
        // even when a recovery is recorded. With no active apply, the recovery record's apply id
        // is used, if there is one.
        switch (manifest.ActiveApply)
        {
            case { Kind: FolderSessionApplyKind.LooseFiles } active:
                return active.ApplyId;
            case { }:
                return null;
            default:
                return manifest.Recovery?.ApplyId;
        }
    }

    /// <summary>Removes the temporary files the plan of an interrupted apply names from the
    /// original folder.</summary>
    internal void SweepInterruptedTemporaries(FolderSessionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var sessionId = context.Session.Id;
        // With no apply to recover there is nothing to sweep.
        if (RecoveredApplyId(context.Manifest) is not { } applyId)
        {
            return;
        }

        try
        {
            // The plan is read before the source opens. A read failure lands in the catch below
            // and is logged instead of thrown.
            var plan = new LooseApplyRecoveryStore(context.Paths, applyId, _fileSystem).ReadPlan();
            // When the original folder can't be opened, the reason is logged and the sweep is
            // skipped.
            if (OpenSource(context.Manifest, out var source) is { } problem)
            {
                _logger.LogInformation(
                    "Folder session {SessionId}: temporary files of apply {ApplyId} may remain in the original folder ({Block})",
                    sessionId, applyId, problem);
                return;
            }

            using (source)
            {
                SweepTemporaries(source, plan, sessionId);
            }
        }
        catch (Exception swallowed) when (swallowed is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // The sweep is best effort: each caught failure is logged at information level and the
            // method returns normally.
            _logger.LogInformation(
                swallowed, "Folder session {SessionId}: temporary files of apply {ApplyId} may remain in the original folder", sessionId, applyId);
        }
    }

    /// <summary>
    /// Deletes the temporary file of each op that names one, in that op's parent path; ops without
    /// a temp name are skipped.
    /// </summary>
    private void SweepTemporaries(IFolderTree source, LooseApplyPlan plan, Guid sessionId)
    {
        foreach (var op in plan.Ops)
        {
            if (op.TempName is not { } name)
            {
                continue;
            }

            try
            {
                source.DeleteTempIfPresent(op.ParentPath, name);
            }
            catch (Exception swallowed) when (swallowed is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A failure on one file is logged at debug level and the loop goes on to the next
                // op, so one stuck file doesn't stop the rest.
                _logger.LogDebug(
                    swallowed, "Folder session {SessionId}: could not sweep a temporary file of apply {ApplyId}", sessionId, plan.ApplyId);
            }
        }
    }

    // The plan of the apply the session still needs recovery for, and — only when the journal of the
    // session can be read in full — the journaled result of each completed operation of that apply.
    private ReplayInputs LoadReplay(
        FolderSessionManifest manifest, FolderSessionPaths paths)
    {
        // The results dictionary is returned on every path; it stays empty on the early failure
        // returns.
        var results = new Dictionary<int, string>();
        if (RecoveredApplyId(manifest) is not { } applyId)
        {
            return new ReplayInputs(null, null, false, results, NoApplyRecordedMessage);
        }
        FolderSessionJournalReadResult read;
        try
        {
            read = FolderSessionJournal.Read(paths.Journal);
        }
        catch (Exception swallowed) when (swallowed is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                swallowed, "Could not read the journal of folder session {SessionId} to recover apply {ApplyId}", manifest.SessionId, applyId);
            // The apply id still comes back, so the caller can report its recovery folder.
            return new ReplayInputs(applyId, null, false, results, JournalUnreadableMessage);
        }

        // Damaged lines anywhere in the journal stop replay of the whole apply, and their count is
        // logged.
        if (!read.IsReplayable)
        {
            _logger.LogWarning(
                "The journal of folder session {SessionId} has {CorruptCount} damaged lines; apply {ApplyId} is not replayed", manifest.SessionId, read.CorruptLines.Count, applyId);
            return new ReplayInputs(applyId, null, false, results, JournalUnreadableMessage);
        }

        // Only records naming this apply are counted; a later record of an operation replaces an
        // earlier one.
        LooseRecoverySavedJournalRecord? counted = null;
        foreach (var record in read.Records)
        {
            switch (record)
            {
                // The last matching saved record wins; its hash and op count are checked against
                // the plan below.
                case LooseRecoverySavedJournalRecord saved when saved.ApplyId == applyId:
                    counted = saved;
                    break;
                case LooseOpDoneJournalRecord done when done.ApplyId == applyId:
                    // Example: done op 2 "applied", then a rollback record for op 2, leaves op 2
                    // with no result; a later done record for op 2 sets it again.
                    results[done.OpId] = done.Result;
                    break;
                case LooseRollbackOpJournalRecord back when back.ApplyId == applyId:
                    results.Remove(back.OpId);
                    break;
            }
        }

        // Without a saved recovery record nothing was written yet; the plan is read if it can be.
        var store = new LooseApplyRecoveryStore(paths, applyId, _fileSystem);
        // WroteAnything is false on this path. A failed plan read only leaves the plan null and
        // reports no problem, because ReplayCoreAsync then just removes the recovery folder.
        if (counted == null)
        {
            LooseApplyPlan? plan = null;
            try
            {
                plan = store.ReadPlan();
            }
            catch (Exception swallowed) when (swallowed is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _logger.LogDebug(swallowed, "Folder session {SessionId}: apply {ApplyId} stopped before its plan was complete", manifest.SessionId, applyId);
            }

            return new ReplayInputs(applyId, plan, false, results, null);
        }

        try
        {
            // The plan is read against the hash carried by the saved record, tying it to the plan
            // that record describes.
            var plan = store.ReadPlan(counted.PlanSha256);
            // The plan must belong to this session, have exactly the op count of the saved record,
            // and number its ops 0, 1, 2 in order. Example: with OpCount 3, ops [0, 1, 3] fail at
            // index 2, because 3 differs from 2.
            if (plan.SessionId != manifest.SessionId || plan.Ops.Count != counted.OpCount ||
                plan.Ops.Select((op, i) => op.OpId == i).Any(ok => !ok))
            {
                // WroteAnything stays true alongside the problem, so the session keeps needing
                // recovery instead of being reset.
                return new ReplayInputs(applyId, null, true, results, PlanUnreadableMessage);
            }

            return new ReplayInputs(applyId, plan, true, results, null);
        }
        catch (Exception swallowed) when (swallowed is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogWarning(
                swallowed, "Could not read the plan of apply {ApplyId} of folder session {SessionId}", applyId, manifest.SessionId);
            return new ReplayInputs(applyId, null, true, results, PlanUnreadableMessage);
        }
    }

    // What one operation of a plan amounts to at this source.
    private readonly record struct OpEffect(
        string Result, LooseApplyIdentity? Identity = null, bool NonAtomic = false, int? Mode = null,
        bool Unknown = false)
    {
        /// <summary>
        /// Only the exact result "applied" counts as a change; any other result string does not.
        /// </summary>
        public bool Changed => this.Result == "applied";
    }

    private sealed partial class ApplyRun : IDisposable
    {
        private LooseFileApplyService _owner;
        private FolderSessionContext _context;
        private LooseApplyRequest _request;
        private IProgress<LooseApplyProgress>? _progress;
        private readonly Guid _sessionId;
        private readonly Guid _applyId;
        private readonly LooseApplyRecoveryStore _recovery;
        /// <summary>
        /// Op ids handed to DeleteUnused when this run removes its recovery files.
        /// </summary>
        private readonly List<int> _copied;
        private readonly FolderPathComparer _comparer;
        private Dictionary<FolderPathKey, AnchoredIdentity>? _identities;
        private IReadOnlyList<LooseApplyPreflightItem> _items;
        private IFolderTree? _source;
        private IFolderTree? _session;
        private LooseApplyPlan? _plan;
        /// <summary>
        /// Gates DeleteRecoveryFiles, so a run that never started recovery deletes nothing.
        /// </summary>
        private bool _recoveryStarted;
        private bool _replay;
        private IReadOnlyDictionary<int, string> _lastResults;

        public ApplyRun(
            LooseFileApplyService owner, FolderSessionContext context, LooseApplyRequest request,
            IProgress<LooseApplyProgress>? progress)
        {
            _owner = owner;
            _context = context;
            _request = request;
            _progress = progress;
            _sessionId = _context.Session.Id;
            // Reading Value throws InvalidOperationException when the context carries no apply id.
            _applyId = _context.ApplyId!.Value;
            _recovery = new LooseApplyRecoveryStore(_context.Paths, _context.ApplyId.Value, _owner._fileSystem);
            _copied = new List<int>();
            // The third item of the manifest's ownership tuple supplies path equality for
            // Identities and Match.
            _comparer = FolderSnapshotContext.OwnershipOf(_context.Manifest).Item3;
            _items = Array.Empty<LooseApplyPreflightItem>();
            _lastResults = new Dictionary<int, string>();
        }

        /// <summary>
        /// Created on first use, keyed with the session's path comparer.
        /// </summary>
        private Dictionary<FolderPathKey, AnchoredIdentity> Identities
            => _identities ??= new Dictionary<FolderPathKey, AnchoredIdentity>(_comparer);

        // A move is matched only when the selection names the same original location; any other
        // change is matched by its single path.
        private FolderChange?[] Match(IReadOnlyList<FolderChange> changes)
        {
            // TryAdd keeps the first change when two changes share a path.
            var byPath = new Dictionary<FolderPathKey, FolderChange>(_comparer);
            foreach (var change in changes)
            {
                byPath.TryAdd(change.Key.Path, change);
            }

            // One slot per request item, at the same index; a null slot marks an item that matched
            // no change.
            var listed = new FolderChange?[_request.Items.Count];
            for (var index = 0; index < _request.Items.Count; index++)
            {
                var selection = _request.Items[index].Selection;
                // An unparsable path, no change at that path, or a change that isn't selectable
                // leaves the item unmatched.
                if (!FolderPathKey.TryFrom(selection.RelativePath, out var path, out _)
                    || !byPath.TryGetValue(path, out var change) || !change.IsSelectable)
                {
                    continue;
                }

                var moved = change.Kind == FolderChangeKind.Rename;
                if (selection.OriginalRelativePath is { } asked)
                {
                    // Example: a change that renames a/x to b/x matches selection b/x with
                    // original a/x, but not b/x with original c/x, and a non-rename never matches
                    // a selection that names an original.
                    if (!moved || change.OriginalRelativePath is not { } original
                        || !FolderPathKey.TryFrom(asked, out var askedKey, out _)
                        || !FolderPathKey.TryFrom(original, out var originalKey, out _)
                        || !_comparer.Equals(askedKey, originalKey))
                    {
                        continue;
                    }
                }
                else if (moved)
                {
                    // A rename has to be asked for with its original path; naming only its new
                    // path leaves it unmatched.
                    continue;
                }

                listed[index] = change;
            }

            return listed;
        }

        /// <summary>
        /// An item counts as confirmed only when it matched a change, its status equals the
        /// confirmed status, and its kind matches when one was asked. Safe and NoLongerChanged also
        /// need a kind and a session entry. Conflict further needs ForceOverwrite asked and a
        /// verdict that can force. AlreadyApplied is always accepted, and any other status never
        /// is.
        /// </summary>
        private static bool AsConfirmed(
            LooseApplyRequestItem asked, LooseApplyPreflightItem found, FolderChange? listed)
            => listed != null && found.Verdict.Status == asked.ConfirmedStatus &&
               (asked.ConfirmedKind == null || found.Kind == asked.ConfirmedKind) &&
               (found.Verdict.Status switch
               {
                   FolderChangeConflict.Safe or FolderChangeConflict.NoLongerChanged =>
                       found.Kind != null && found.Session != null,
                   FolderChangeConflict.Conflict =>
                       asked.ForceOverwrite && found.Verdict.CanForce && found.Kind != null && found.Session != null,
                   FolderChangeConflict.AlreadyApplied => true,
                   _ => false
               });

        /// <summary>
        /// Falls back to the kind's standard description when no sentence is given.
        /// </summary>
        private static LooseBatchBlock Block(LooseBatchBlockKind kind, string? sentence)
            => new(kind, sentence ?? Describe(kind));

        private async Task<LooseApplyResult> StopAsync(
            IReadOnlyList<LooseApplyPreflightItem> items, IReadOnlyList<LooseApplyPreflightItem> unexpected,
            LooseBatchBlock block, string? message)
        {
            // Recovery files go before the apply is completed as StoppedBeforeWriting, and the
            // result reports zero counts with the given block and message.
            DeleteRecoveryFiles();
            await _owner._store.CompleteApplyAsync(_context, new FolderSessionApplyCompletion("StoppedBeforeWriting", true));
            return Result(LooseApplyOutcome.StoppedBeforeWriting, 0, 0, items, unexpected, block, message, null);
        }

        public async Task EndBeforeWritingAsync()
        {
            // Same order as StopAsync: recovery files are removed first, then the apply ends
            // quietly as StoppedBeforeWriting.
            DeleteRecoveryFiles();
            await EndQuietlyAsync("StoppedBeforeWriting");
        }

        private void DeleteRecoveryFiles()
        {
            if (!_recoveryStarted)
            {
                return;
            }

            // The flag is cleared before deleting, so a second call does nothing, even when this
            // deletion fails.
            _recoveryStarted = false;
            // A failed removal is only logged and does not stop the caller.
            if (!_recovery.DeleteUnused(_copied))
            {
                _owner._logger.LogWarning(
                    "Folder session {SessionId}: could not remove the recovery folder of apply {ApplyId}, which wrote nothing", _sessionId, _applyId);
            }
        }
    }
}
