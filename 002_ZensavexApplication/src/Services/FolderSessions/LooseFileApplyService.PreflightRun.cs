using System.Runtime.InteropServices;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Enums;
using Zensavex.Domain.FolderSessions;
using Microsoft.Extensions.Logging;
namespace Zensavex.Application.Services.FolderSessions;
internal sealed partial class LooseFileApplyService : ILooseFileApplyService
{
    /// <summary>
    /// The work of one apply.
    /// </summary>
    private sealed partial class ApplyRun : IDisposable
    {
        /// <summary>
        /// A change that failed part-way often moved files already, so
        /// back out what succeeded before reporting the failure,
        /// and say in the result that that was done.
        /// </summary>
        private async Task<LooseApplyResult> RollbackAfterFailureAsync(Exception failure, LooseApplyOp? failedOp, List<(LooseApplyOp Op, LooseFileApplyService.OpEffect Effect)> done)
        {
            // The failed op is logged and journaled first, so the failure is on record even if
            // undoing later throws; -1 stands in for a failure with no op.
            _owner._logger.LogWarning(failure, "Folder session {SessionId}: op {OpId} of apply {ApplyId} failed; putting back what it changed", _sessionId, failedOp?.OpId ?? -1, _applyId);
            // NativeError is only carried by AnchoredPathException; any other failure records 0.
            TryAppend(new LooseOpFailedJournalRecord(_applyId, failedOp?.OpId ?? -1, CodeOf(failure), (failure as AnchoredPathException)?.NativeError ?? 0));
            // Only ops that actually changed something are undone; ops that were no-ops need no
            // reversal.
            var changed = done.Where(d => d.Effect.Changed).ToList();
            var damaged = 0;
            // The failing op may have done part of its work, so its own effect is checked
            // separately from the completed ones.
            if (failedOp is not null)
            {
                var effect = EffectOfFailed(failedOp);
                // Its effect could not be confirmed, so it counts as damage and is journaled as
                // unconfirmed rather than undone blindly.
                if (effect is null)
                {
                    damaged++;
                    TryAppend(new LooseRollbackOpJournalRecord(_applyId, failedOp.OpId, "unconfirmed"));
                }
                else if (effect.Value.Changed)
                {
                    // A failed op that did change something is undone along with the completed
                    // ones.
                    changed.Add((failedOp, effect.Value));
                }
            }
            // Damage is the unconfirmed failed op plus whatever UndoAll reports it could not put
            // back.
            damaged += UndoAll(changed);
            // changed.Count includes the failed op when it was added, so the settled result covers
            // every change attempted.
            return await SettleUndoAsync(damaged, changed.Count, LooseFileApplyService.RolledBackMessage);
        }
    }
    /// <summary>
    /// What preflight settled for one selected path.
    /// </summary>
    private sealed record Pending(LooseApplySelection Pick, FolderPathKey Key, FolderPathKey? OldKey, LooseObjectFingerprint Session, FolderChangeKind? Kind, LooseApplyPreflightItem? Settled);
    /// <summary>
    /// What preflight saw at a path on both sides.
    /// </summary>
    private readonly record struct Observation(LooseObjectFingerprint Fingerprint, FolderEntryStat Stat, LooseConflictReason Block)
    {
        /// <summary>
        /// Set only when a specific file blocks the path; null otherwise.
        /// </summary>
        public string? BlockingFile { get; init; }
    }
    /// <summary>
    /// One source path as preflight saw it.
    /// </summary>
    private readonly record struct SourceObservation(LooseObjectFingerprint Fingerprint, FolderEntryStat Stat)
    {
    }
    /// <summary>
    /// The repository has disappeared from under the session since it
    /// was opened, so preflight can no longer tell the three kinds of
    /// change apart and records why, for the user to read.
    /// </summary>
    private sealed class RootLostException(LooseBatchBlockKind kind) : Exception($"A repository in this session cannot be reached, so the loose-file changes cannot be checked '{kind}'")
    {
        /// <summary>
        /// Kept so the caller can report which kind of check could not run.
        /// </summary>
        public LooseBatchBlockKind Kind { get; } = kind;
    }
    /// <summary>
    /// One preflight (or one apply) while it runs.
    /// </summary>
    private sealed partial class Run
    {
        private LooseFileApplyService _owner;
        private Guid _sessionId;
        private IFolderTree _source;
        private IFolderTree _session;
        private FolderSessionBaselines _expectations;
        private IReadOnlyList<FolderRepositoryRoot> _roots;
        private IReadOnlyList<FolderPathKey> _exclusions;
        private FolderPathComparer _comparer;
        private FolderPathComparer _sourceComparer;
        private LooseHashing _hashing;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// My own claims across the batch, so I do not have to ask the
        /// session, which still holds the pre-operation truth.
        /// </summary>
        private readonly HashSet<FolderPathKey> _removedEntries;
        private readonly HashSet<FolderPathKey> _removedFiles;
        private readonly Dictionary<string, AnchoredWritability> _writable;
        public Run(LooseFileApplyService owner, Guid sessionId, IFolderTree source, IFolderTree session, FolderSessionBaselines expectations, IReadOnlyList<FolderRepositoryRoot> roots, IReadOnlyList<FolderPathKey> exclusions, FolderPathComparer comparer, FolderPathComparer sourceComparer, LooseHashing hashing, CancellationToken cancellationToken)
        {
            _owner = owner;
            _sessionId = sessionId;
            _source = source;
            _session = session;
            _expectations = expectations;
            _roots = roots;
            _exclusions = exclusions;
            _comparer = comparer;
            _sourceComparer = sourceComparer;
            _hashing = hashing;
            _cancellationToken = cancellationToken;
            // Both sets use the session comparer, so claims match paths the same way the session
            // does.
            _removedEntries = new HashSet<FolderPathKey>(_comparer);
            _removedFiles = new HashSet<FolderPathKey>(_comparer);
            // Keys here are raw strings compared ordinally, not through the path comparer.
            _writable = new(StringComparer.Ordinal);
            Observed = new(StringComparer.Ordinal);
        }
        /// <summary>
        /// What I have seen at each source path, filled as preflight
        /// records its observations and read back while building the
        /// plan, so a path is observed once.
        /// </summary>
        public Dictionary<string, SourceObservation> Observed { get; }
        /// <summary>
        /// Whether the session side changed since the review: its type,
        /// content, link target or owner-execute bit.
        /// </summary>
        private static bool ChangedSinceReview(LooseObjectFingerprint reviewed, LooseObjectFingerprint now) =>
            !(reviewed.Type == now.Type && string.Equals(reviewed.Sha256, now.Sha256, StringComparison.OrdinalIgnoreCase) && string.Equals(reviewed.LinkTarget, now.LinkTarget, StringComparison.Ordinal) && !(reviewed.UnixMode is { } rm && now.UnixMode is { } nm && (rm & 0x40) != (nm & 0x40)));
        /// <summary>
        /// Adds this batch to the ledger, once, before the first per-op judgment,
        /// so an operation that has to wait for a later one in the same
        /// batch still learns what that one does.
        /// </summary>
        public void LearnBatch(IReadOnlyList<Pending> pending)
        {
            foreach (var p in pending)
            {
                // Items preflight already settled take no part in the batch, so they add no
                // claims.
                if (p.Settled is not null)
                {
                    continue;
                }
                // A rename empties its old path, both as an entry and as a file.
                if (p.OldKey is { } from)
                {
                    _removedEntries.Add(from);
                    _removedFiles.Add(from);
                }
                if (p.Kind == FolderChangeKind.Delete)
                {
                    _removedEntries.Add(p.Key);
                    _removedFiles.Add(p.Key);
                }
                else if (p.Kind == FolderChangeKind.TypeChange && p.Session is { Type: FolderObjectType.Directory })
                {
                    _removedFiles.Add(p.Key);
                }
            }
        }
        /// <summary>
        /// What one selected path comes to, read against the source and
        /// my own current state of the session.
        /// </summary>
        public async Task<LooseApplyPreflightItem> JudgeAsync(Pending p, bool linksSupported)
        {
            // Already-settled items are returned as they are, without looking at the source again.
            if (p.Settled is { } settled)
            {
                return settled;
            }
            var rel = p.Pick.RelativePath;
            var sessionNow = p.Session;
            // No change kind means the session now matches what was reviewed, so there is nothing
            // to apply.
            if (p.Kind is not { } kind)
            {
                return Item(p, null, LooseConflictVerdict.NoLongerChanged, null);
            }
            // Renames are judged against both ends, so they take their own path.
            if (p.OldKey is { } oldKey)
            {
                return await JudgeRenameAsync(p, oldKey, sessionNow, linksSupported);
            }
            var source = await ObserveSourceAsync(rel, p.Key);
            // A block seen while observing the source wins before any conflict rule runs.
            if (source.Block != LooseConflictReason.None)
            {
                return Item(p, null, LooseConflictVerdict.Blocked(source.Block), source.Fingerprint);
            }
            var sourceBaseline = _expectations.EffectiveSourceBaseline(p.Key);
            // An absent session side means the change is a delete; anything else is a write
            // checked against link safety.
            var result = sessionNow.IsAbsent ? Zensavex.Domain.FolderSessions.LooseConflictRules.ForDelete(sourceBaseline, source.Fingerprint, linksSupported)
                : Zensavex.Domain.FolderSessions.LooseConflictRules.ForWrite(sourceBaseline, source.Fingerprint, sessionNow, LinkSafety(rel, sessionNow), linksSupported);
            if (result.Status is FolderChangeConflict.Conflict or FolderChangeConflict.Blocked)
            {
                // A conflict or block is replaced by the most specific reason found, in this
                // order: target, writability, deletability, then a directory in the way that the
                // batch does not empty. If none applies, the rule's verdict stands.
                result = TargetBlock(source) is { } targetBlock ? LooseConflictVerdict.Blocked(targetBlock) :
                    WritableBlock(rel, source) is { } writableBlock ? LooseConflictVerdict.Blocked(writableBlock) :
                    DeletableBlock(rel, source) is { } deletableBlock ? LooseConflictVerdict.Blocked(deletableBlock) :
                    source.Fingerprint.Type == FolderObjectType.Directory && sessionNow.Type != FolderObjectType.Directory
                        && !IsEmptiedByBatch(rel, source.Stat, 0) ?
                        LooseConflictVerdict.Blocked(LooseConflictReason.SourceAppearedWithOtherContent) : result;
            }
            return Item(p, null, result, source.Fingerprint);
        }
    }
}
