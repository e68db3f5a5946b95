using System.Security.Cryptography;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>The judging of a preflight: one judgment per entry and the block probes, all against
/// one snapshot of the folder.</summary>
internal sealed partial class LooseFileApplyService
{
    /// <summary>One folder being judged.</summary>
    private sealed partial class Run
    {
        private async Task<LooseApplyPreflightItem> JudgeRenameAsync(Pending p, FolderPathKey oldKey,
            LooseObjectFingerprint? sessionNow, bool linksSupported)
        {
            string rel = p.Pick.RelativePath;
            string oldRel = p.Pick.OriginalRelativePath;

            // The old path is read first so that a block on the side being renamed away wins over
            // any block on the new side.
            var currentOld = await ObserveSourceAsync(oldRel, oldKey);
            if (currentOld.Block != LooseConflictReason.None)
                return Item(p, null, LooseConflictVerdict.Blocked(currentOld.Block), null);

            var currentNew = await ObserveSourceAsync(rel, p.Key);
            if (currentNew.Block != LooseConflictReason.None)
                return Item(p, null, LooseConflictVerdict.Blocked(currentNew.Block), currentNew.Fingerprint);

            // The two paths can be one entry reached twice, for example when a rename differs only
            // in case on a case-insensitive volume; the rule needs to know this so it does not
            // treat the entry as both source and destination.
            bool sameEntry = IsOneEntry(currentOld.Stat, currentNew.Stat);

            // --- THE RULE ---
            var verdict = LooseConflictRules.ForRename(new LooseRenameCheck(oldRel, rel,
                _expectations.EffectiveSourceBaseline(oldKey), currentOld.Fingerprint,
                _expectations.EffectiveSourceBaseline(p.Key), currentNew.Fingerprint,
                sameEntry, sessionNow, LinkSafety(rel, sessionNow), linksSupported));

            var smart = verdict.Verdict;
            // Only a merge writes over both sides, so only then are the platform checks run; the
            // first blocking check in this order decides the reason.
            if (smart.Status is FolderChangeConflict.Conflict or FolderChangeConflict.Blocked)
            {
                // A merge is refused over any side that is locked, cannot be written or cannot be deleted.
                if (TargetBlock(currentOld) is { } o) smart = LooseConflictVerdict.Blocked(o);
                else if (TargetBlock(currentNew) is { } n) smart = LooseConflictVerdict.Blocked(n);
                else if (WritableBlock(oldRel, currentOld) is { } wo) smart = LooseConflictVerdict.Blocked(wo);
                else if (WritableBlock(rel, currentNew) is { } wn) smart = LooseConflictVerdict.Blocked(wn);
                else if (DeletableBlock(oldRel, currentOld) is { } d1) smart = LooseConflictVerdict.Blocked(d1);
                else if (DeletableBlock(rel, currentNew) is { } d2) smart = LooseConflictVerdict.Blocked(d2);
            }

            return Item(p, verdict.Operation, smart, currentNew.Fingerprint);
        }

        /// <summary>Blocks an existing entry, other than a directory, that is read-only or immutable.</summary>
        private static LooseConflictReason? TargetBlock(Observation current) =>
            current.Stat is { Exists: true, Kind: not FolderObjectType.Directory } and var s &&
                (s.IsReadOnly || s.IsImmutable) ? LooseConflictReason.ReadOnlyFile : null;

        /// <summary>Walks up from the parent of the entry (or of the file blocking it): a writable parent
        /// passes, a platform-locked one blocks, and any other answer moves on to the next parent up.</summary>
        private LooseConflictReason? WritableBlock(string rel, Observation current)
        {
            // When a file earlier in the path is being removed by the batch, the walk starts above
            // that file, because the entry's own parent does not exist yet.
            string parent = ParentOf(current.BlockingFile ?? rel);
            while (true)
            {
                // Results are cached per parent, so sibling entries probe a shared folder only
                // once per run.
                if (!_writable.TryGetValue(parent, out var w))
                {
                    try { w = _source.ProbeWritable(parent); }
                    catch (AnchoredPathException ex) { return ReasonFor(ex); }
                    _writable[parent] = w;
                }
                if (w == AnchoredWritability.Writable) return null;
                if (w == AnchoredWritability.NotWritable) return LooseConflictReason.NotWritable;
                // The topmost parent is "" (the source root); a root that settles nothing loses the root.
                if (parent.Length == 0) throw new RootLostException(LooseBatchBlockKind.SourceRootMissing);
                parent = ParentOf(parent);
            }
        }

        /// <summary>Whether the whole BATCH removes everything beneath <c>rel</c>: each child is either
        /// removed by the batch or a baseline directory that is itself emptied. Depth-bounded.</summary>
        private bool IsEmptiedByBatch(string rel, FolderEntryStat folder, int depth)
        {
            // Recursion is capped at 64 levels; anything deeper is treated as not emptied, so an
            // over-deep tree keeps its folder instead of overflowing the stack.
            if (depth > 64) return false;
            var names = ListAnchored(_source, rel, folder);
            if (names == null) return false;
            foreach (var name in names)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                string childRel = rel + "/" + name;
                if (!FolderPathKey.TryFrom(childRel, out FolderPathKey childKey, out _)) return false;
                // A child the batch removes needs no further look; every other child must be a
                // baseline directory that is itself emptied, or the folder is not emptied.
                if (_removedEntries.Contains(childKey)) continue;
                if (_expectations.Baseline(childKey).Type != FolderObjectType.Directory) return false;
                FolderEntryStat child;
                // The baseline says directory, but the live entry must be one too; a file now
                // standing there means the folder keeps content.
                try { child = _source.Inspect(childRel); }
                catch (AnchoredPathException) { return false; }
                if (child.Kind != FolderObjectType.Directory || !IsEmptiedByBatch(childRel, child, depth + 1)) return false;
            }
            return true;
        }

        /// <summary>Blocks an existing entry the platform will not let be deleted.</summary>
        private LooseConflictReason? DeletableBlock(string rel, Observation current)
        {
            var stat = current.Stat;
            // An absent entry has nothing to delete, so it never blocks.
            if (!stat.Exists) return null;
            try
            {
                return _source.ProbeDeletable(rel) == AnchoredWritability.Writable
                    ? null : LooseConflictReason.ReadOnlyFile;
            }
            catch (AnchoredPathException ex) { return ReasonFor(ex); }
        }

        /// <summary>
        /// Lists a folder, for the preflight's own questions about it, or <c>null</c> when it cannot be
        /// listed or is not the folder that was asked about. A subfolder is compared with the entry it
        /// was asked as, before and after the listing; the root is probed instead.
        /// </summary>
        private List<string>? ListAnchored(IFolderTree tree, string rel, FolderEntryStat folder)
        {
            bool InPlace()
            {
                // A subfolder must still be the same directory (device and inode) it was inspected
                // as; a swapped folder would list someone else's entries.
                if (rel.Length > 0) return SameEntry(tree.Inspect(rel), folder);
                // The root has no parent to compare against, so a capability probe stands in as
                // the check that it is still there.
                tree.ProbeCapabilities();
                return true;
            }

            string path = rel.Length == 0 ? tree.Root : Path.Combine(tree.Root, rel.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (!InPlace()) return null;
                var names = Directory.EnumerateFileSystemEntries(path, "*", FolderListing)
                    .Select(p => Path.GetFileName(p)!).ToList();
                // The identity is checked again after listing; a swap during the enumeration
                // discards the names.
                return InPlace() ? names : null;
            }
            catch (AnchoredPathException) { return null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _owner._logger.LogDebug(ex,
                    "Could not list a folder for a preflight of folder session {SessionId}", _sessionId);
                return null;
            }
        }

        /// <summary>Whether <paramref name="now"/> is the directory <paramref name="was"/> was (the same
        /// device and inode).</summary>
        private static bool SameEntry(FolderEntryStat now, FolderEntryStat was) =>
            now.Kind == FolderObjectType.Directory
                && was.Inode != 0 && now.Device == was.Device && now.Inode == was.Inode;

        /// <summary>Whether two entries are one entry reached twice (the same inode and device).</summary>
        private static bool IsOneEntry(FolderEntryStat a, FolderEntryStat b) =>
            a.Exists && b.Exists && a.Inode != 0 && a.Device == b.Device && a.Inode == b.Inode;

        /// <summary>
        /// Whether <paramref name="newRel"/> is <paramref name="oldRel"/> renamed in the session tree: both
        /// have as many segments, they differ from some segment on, every new segment from there exists
        /// in the session tree, and the old spelling of the first differing segment is gone.
        /// </summary>
        private bool IsSpelledAsRenamed(string oldRel, string newRel)
        {
            var oldParts = oldRel.Split('/');
            var newParts = newRel.Split('/');
            // A rename that moves the entry to a different depth is never read as a respelling.
            if (oldParts.Length != newParts.Length) return false;

            int first = 0;
            // Segments are compared as git spells them, so names that git writes the same count as
            // unchanged.
            while (first < newParts.Length
                   && string.Equals(Spelled(oldParts[first]), Spelled(newParts[first]), StringComparison.Ordinal))
                first++;
            // Identical spellings throughout means nothing was renamed.
            if (first == newParts.Length) return false;

            for (int i = first; i < newParts.Length; i++)
            {
                string parent = string.Join('/', newParts.Take(i));
                var folder = FolderEntryStat.Absent;
                if (parent.Length > 0)
                {
                    try { folder = _session.Inspect(parent); }
                    catch (AnchoredPathException) { return false; }
                    if (folder.Kind != FolderObjectType.Directory) return false;
                }
                var names = ListAnchored(_session, parent, folder);
                if (names == null) return false;
                var spelled = names.Select(Spelled).ToHashSet(StringComparer.Ordinal);
                // Each new segment from the first difference on must exist. At the first differing
                // segment the old spelling must also be gone: with both present, these are two
                // entries and not a rename. Example: for "a/B/c" from "a/b/c", the root of "a"
                // must list "B" and not "b", and "a/B" must list "c".
                if (!spelled.Contains(Spelled(newParts[i])) || (i == first && spelled.Contains(Spelled(oldParts[i]))))
                    return false;
            }
            return true;
        }

        /// <summary>The name as git spells it.</summary>
        private static string Spelled(string name) => FolderSnapshotContext.GitPathOf(name);

        private async Task<(LooseObjectFingerprint? Fingerprint, FolderEntryStat Stat, LooseConflictReason Block)> ReadSessionAsync(string rel)
        {
            try
            {
                var (fingerprint, stat) = await FingerprintAsync(_session, LooseHashSide.Session, rel);
                return (fingerprint, stat, LooseConflictReason.None);
            }
            catch (AnchoredPathException ex) when (ex.Problem is AnchoredPathProblem.NotADirectoryOnPath or AnchoredPathProblem.LinkOnPath)
            {
                return (LooseObjectFingerprint.Absent, FolderEntryStat.Absent, LooseConflictReason.None);
            }
            catch (AnchoredPathException ex) when (ex.Problem == AnchoredPathProblem.NotAFile)
            {
                return (null, FolderEntryStat.Absent, LooseConflictReason.SourceTypeChanged);
            }
            catch (Exception ex) when (ex is AnchoredPathException or AnchoredTargetChangedException or IOException or UnauthorizedAccessException)
            {
                _owner._logger.LogDebug(ex,
                    "Could not read a session file of folder session {SessionId} for a preflight", _sessionId);
                // The AnchoredPathException filter comes after the two specific cases above, so it
                // only catches the problems they leave.
                return (null, FolderEntryStat.Absent, LooseConflictReason.SessionUnreadable);
            }
        }

        /// <summary>
        /// Reads one source path and records what it saw in <c>Observed</c>. A replaced part of the path
        /// reads as absent when the file standing in the way is one the batch removes.
        /// </summary>
        private async Task<Observation> ObserveSourceAsync(string rel, FolderPathKey key)
        {
            try
            {
                var (fingerprint, stat) = await FingerprintAsync(_source, LooseHashSide.Source, rel);
                Observed[rel] = new SourceObservation(fingerprint, stat);
                return new Observation(fingerprint, stat, LooseConflictReason.None);
            }
            catch (AnchoredPathException ex) when (ex.Problem == AnchoredPathProblem.LinkOnPath)
            {
                // A file standing where a folder should be is harmless if the batch deletes it;
                // the entry then reads as absent, and the file is remembered so WritableBlock
                // starts above it.
                var hole = FileOnTheWay(key);
                if (hole is { } file && _removedFiles.Contains(file))
                {
                    Observed[rel] = new SourceObservation(LooseObjectFingerprint.Absent, FolderEntryStat.Absent);
                    return new Observation(LooseObjectFingerprint.Absent, FolderEntryStat.Absent,
                            LooseConflictReason.None)
                    { BlockingFile = file.Value };
                }

                // This case is not stored in Observed, unlike the readable and removed-blocker
                // cases.
                return new Observation(null, FolderEntryStat.Absent, LooseConflictReason.ParentIsLink);
            }
            catch (AnchoredPathException ex)
            {
                return new Observation(null, FolderEntryStat.Absent, ReasonFor(ex));
            }
            catch (Exception ex) when (ex is AnchoredTargetChangedException or IOException or UnauthorizedAccessException)
            {
                _owner._logger.LogDebug(ex,
                    "Could not read a file of the original folder of folder session {SessionId} for a preflight", _sessionId);
                return new Observation(null, FolderEntryStat.Absent, LooseConflictReason.Unreadable);
            }
        }

        /// <summary>
        /// The first ancestor of the key, OUTERMOST first, that exists and is not a directory - the file
        /// standing on the way to the entry. <c>null</c> when there is none or a frame cannot be inspected.
        /// </summary>
        private FolderPathKey? FileOnTheWay(FolderPathKey key)
        {
            var components = key.Components;
            // The loop starts at 1 and stops before the last component, so only proper ancestors
            // are inspected and the entry itself never is.
            for (int i = 1; i < components.Count; i++)
            {
                string rel = string.Join('/', components.Take(i));
                try
                {
                    var stat = _source.Inspect(rel);
                    if (stat.Exists && stat.Kind != FolderObjectType.Directory)
                        return FolderPathKey.From(rel);
                }
                catch (AnchoredPathException) { return null; }
            }
            return null;
        }

        /// <summary>The reason an anchored failure speaks - or THROWS when the failure is the folder
        /// itself leaving, which the judgment cannot finish.</summary>
        private static LooseConflictReason ReasonFor(AnchoredPathException ex) => ex.Problem switch
        {
            AnchoredPathProblem.RootMissing => throw new RootLostException(LooseBatchBlockKind.SourceRootMissing),
            AnchoredPathProblem.RootMoved => throw new RootLostException(LooseBatchBlockKind.SourceRootMoved),
            AnchoredPathProblem.NotADirectoryOnPath => LooseConflictReason.ParentNotDirectory,
            AnchoredPathProblem.LinkOnPath => LooseConflictReason.ParentIsLink,
            AnchoredPathProblem.NotAFile => LooseConflictReason.SourceTypeChanged,
            _ => LooseConflictReason.Unreadable,
        };

        /// <summary>The SHA-256 of <paramref name="rel"/> on one side, taken from the identity + hash
        /// cache when the hashing mode allows it.</summary>
        private async Task<string> HashAsync(IFolderTree tree, LooseHashSide side, string rel, FolderEntryStat stat)
        {
            var identity = AnchoredIdentity.Of(stat);
            // The cache is consulted only in Content mode, and the cache key includes the entry's
            // identity, so a changed file misses the cache.
            if (_hashing == LooseHashing.UseIdentityCache
                && _owner._hashes.TryGet(_sessionId, side, rel, identity, out var cached))
                return cached;

            string sha256;
            // Opening by identity ties the bytes read to the entry that was stat'ed, not to
            // whatever the path names now.
            await using (var stream = tree.OpenRead(rel, identity))
            {
                var hash = await SHA256.HashDataAsync(stream, _cancellationToken);
                sha256 = Convert.ToHexStringLower(hash);
            }
            // The hash is stored whatever the mode, so a later Content-mode run can reuse it.
            _owner._hashes.Put(_sessionId, side, rel, identity, sha256);
            return sha256;
        }

        /// <summary>One entry's settled conclusion, shaped exactly like a judged one. The session
        /// fingerprint, when there is one, rides along.</summary>
        private static Pending Settle(LooseApplySelection pick, FolderPathKey key, FolderPathKey? oldKey,
            LooseConflictReason reason, LooseObjectFingerprint? session = null) =>
            new(pick, key, oldKey, session, null, new LooseApplyPreflightItem(pick.RelativePath,
                pick.OriginalRelativePath, null, null, LooseConflictVerdict.Blocked(reason), null, session, null));

        private static LooseApplyPreflightItem Item(Pending p, LooseRenameOperation? operation,
            LooseConflictVerdict verdict, LooseObjectFingerprint? sourceNow) =>
            new(p.Pick.RelativePath, p.Pick.OriginalRelativePath, p.Kind, operation, verdict, sourceNow,
                p.Session,
                // A platform block carries its own description.
                IsPlatformBlock(verdict) ? LooseConflictRules.Describe(verdict.Reason) : null);

        private static bool IsPlatformBlock(LooseConflictVerdict verdict) => verdict.Status
            is FolderChangeConflict.Blocked &&
               verdict.Reason is LooseConflictReason.ReadOnlyFile
                               or LooseConflictReason.UnsupportedObject
                               or LooseConflictReason.NotWritable;

        private static string ParentOf(string rel)
        {
            int slash = rel.LastIndexOf('/');
            // A top-level name yields "", which is the source root.
            return slash < 0 ? string.Empty : rel[..slash];
        }
    }
}
