using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Turns git's diff of a folder session's loose files into <see cref="FolderChange"/> rows.
/// Every row carries a <see cref="Zensavex.Domain.Dto.FolderChangeKey"/> with the loose files
/// owner. A second step joins each change with what has already been applied to it. Both
/// steps are pure over values already read.
/// </summary>
internal static class LooseChangeNormalizer
{
    /// <summary>
    /// The answer for two paths that name one folder under different capitalisation or
    /// normalisation.
    /// </summary>
    internal const string CollisionReason = "Another name here differs from this one only by case or Unicode normalization, "
        + "so the original folder can't hold both.";

    /// <summary>
    /// The answer for a change that lies inside an unsupported folder or gitlink stub.
    /// </summary>
    internal const string InsideUnsupportedReason = "This lies inside a folder Zensavex doesn't bring back as it is.";

    private const string NoMode = "000000";
    private const string FileMode = "100644";
    private const string ExecutableMode = "100755";
    private const string LinkMode = "120000";
    private const string GitlinkMode = "160000";

    public static IReadOnlyList<FolderChange> Normalize(
        SnapshotDiff diff,
        FolderSnapshotWalk walk,
        FolderSnapshotContext context)
    {
        ArgumentNullException.ThrowIfNull(diff);
        ArgumentNullException.ThrowIfNull(walk);
        ArgumentNullException.ThrowIfNull(context);

        var comparer = context.Comparer;
        var facts = new Facts(walk, context);
        var changes = new List<FolderChange>();

        foreach (var entry in diff.Entries)
        {
            switch (entry.Status)
            {
                // A copy leaves its source in place, so only the destination is reported, as an
                // addition.
                case 'A':
                case 'C':
                    changes.Add(facts.Make(FolderChangeKind.Add, entry.Path, null,
                        NoMode, entry.NewMode, null, entry.NewObjectId, null));
                    break;
                case 'D':
                    changes.Add(facts.Make(FolderChangeKind.Delete, entry.Path, null,
                        entry.OldMode, NoMode, entry.OldObjectId, null, null));
                    break;
                case 'M':
                    changes.Add(facts.Make(FolderChangeKind.Modify, entry.Path, null,
                        entry.OldMode, entry.NewMode, entry.OldObjectId, entry.NewObjectId, null));
                    break;
                case 'T':
                    changes.Add(facts.Make(FolderChangeKind.TypeChange, entry.Path, null,
                        entry.OldMode, entry.NewMode, entry.OldObjectId, entry.NewObjectId, null));
                    break;
                case 'R':
                    // The throw keeps Renamed rows from ever lacking a source path.
                    var original = entry.OriginalPath
                        ?? throw new InvalidOperationException(
                            "git reported a rename without the path it came from.");

                    // A rename that crosses between link and non-link, lands on a path the
                    // baseline held as a folder, or leaves a path that is now a directory is
                    // reported as a deletion and an addition.
                    if (IsLink(TypeOf(entry.OldMode)) != IsLink(TypeOf(entry.NewMode))
                        || facts.WasFolder(KeyOf(entry.Path))
                        || walk.Directories.Contains(KeyOf(original)))
                    {
                        changes.Add(facts.Make(FolderChangeKind.Delete, original, null,
                            entry.OldMode, NoMode, entry.OldObjectId, null, null));
                        changes.Add(facts.Make(FolderChangeKind.Add, entry.Path, null,
                            NoMode, entry.NewMode, null, entry.NewObjectId, null));
                    }
                    else
                    {
                        changes.Add(facts.Make(FolderChangeKind.Rename, entry.Path, original,
                            entry.OldMode, entry.NewMode, entry.OldObjectId, entry.NewObjectId,
                            entry.Similarity));
                    }
                    break;
                // Unmerged, unknown or broken-pair statuses can't arise from a snapshot, so they
                // stop the whole report.
                default:
                    throw new InvalidOperationException(
                        "git reported a kind of change a snapshot of loose files can't have.");
            }
        }

        // A deleted entry where a directory now stands, or an added one where the baseline
        // had a folder, is a change of type; whatever lies under that path depends on it.
        var dependencyTargets = new List<FolderPathKey>();
        for (int i = 0; i < changes.Count; i++)
        {
            var change = changes[i];
            if (change.Kind == FolderChangeKind.Delete
            && walk.Directories.Contains(change.Key.Path))
            {
                // The new side is a directory, which has no mode, blob or size.
                changes[i] = change with
                {
                    Kind = FolderChangeKind.TypeChange,
                    NewType = FolderObjectType.Directory,
                    NewMode = null, NewBlobId = null, NewSize = null,
                };
                dependencyTargets.Add(change.Key.Path);
            }
            else if (change.Kind == FolderChangeKind.Add && facts.WasFolder(change.Key.Path))
            {
                // The old side was a folder, which has no mode, blob or size.
                changes[i] = change with
                {
                    Kind = FolderChangeKind.TypeChange,
                    OldType = FolderObjectType.Directory,
                    OldMode = null, OldBlobId = null, OldSize = null,
                };
                dependencyTargets.Add(change.Key.Path);
            }
        }

        // Several unsupported items under one key keep only the first, with no throw.
        var entryAt = walk.Items
            .Where(static i => i.UnsupportedReason is not null)
            .ToDictionaryFirst(static i => i.Key, comparer);

        var emptyFolders = new HashSet<FolderPathKey>(
            walk.EmptyDirectories.Select(static d => d.Key), comparer);

        foreach (var folder in walk.EmptyDirectories)
        {
            // Only folders new since the baseline are reported; a baseline path running through
            // the folder already counts as a folder there.
            if (!facts.BaselineEmpty.ContainsKey(folder.Key)
            && !facts.WasFolder(folder.Key)
            && Find(changes, folder.Key, comparer) < 0)
            {
                changes.Add(facts.Folder(FolderChangeKind.Add, folder.GitPath, folder.Key,
                    FolderObjectType.None, FolderObjectType.Directory));
            }
        }

        // An empty folder the baseline recorded that nothing stands at any more is a deletion.
        foreach (var (key, folder) in facts.BaselineEmpty)
        {
            // An item of any kind now at the path, a directory, an empty folder or an unsupported
            // entry, means the folder did not just vanish.
            if (!emptyFolders.Contains(key)
            && !walk.Directories.Contains(key)
            && !entryAt.ContainsKey(key)
            && Find(changes, key, comparer) < 0)
            {
                changes.Add(facts.Folder(FolderChangeKind.Delete,
                    FolderSnapshotContext.GitPathOf(folder.RelativePath), key,
                    FolderObjectType.Directory, FolderObjectType.None));
            }
        }

        // Every unsupported entry gets a change carrying its reason: an existing change at its
        // path takes the entry's type, otherwise a new one is built against the baseline.
        foreach (var item in walk.Items)
        {
            if (item.UnsupportedReason is not string reason)
            {
                continue;
            }

            int at = Find(changes, item.Key, comparer);

            if (at >= 0)
            {
                var change = changes[at];
                changes[at] = change with
                {
                    Kind = change.OldType == FolderObjectType.None
                        ? FolderChangeKind.Add
                        : change.OldType == item.Type ? FolderChangeKind.Modify
                        : FolderChangeKind.TypeChange,
                    NewType = item.Type,
                    NewMode = null, NewBlobId = null, NewSize = null,
                    UnsupportedReason = reason,
                };
                continue;
            }

            // No diff row exists here, so the old side comes from the baseline alone.
            var before = facts.BaselineTypeAt(item.Key);
            var kind = before == FolderObjectType.None ? FolderChangeKind.Add
                : before == item.Type ? FolderChangeKind.Modify : FolderChangeKind.TypeChange;
            changes.Add(facts.Folder(kind, item.GitPath, item.Key, before, item.Type) with
            {
                UnsupportedReason = reason,
            });
        }

        // A supported change strictly inside an unsupported directory or gitlink stub is
        // refused with the reason naming that folder.
        foreach (var unsupported in walk.Items.Where(static i => i.UnsupportedReason is not null
            && (i.Type == FolderObjectType.Directory || i.Type == FolderObjectType.Submodule)))
        {
            for (int index = 0; index < changes.Count; index++)
            {
                // A change with a reason of its own keeps it; the inside-folder reason never
                // overwrites a more specific one.
                if (changes[index].UnsupportedReason is not null)
                {
                    continue;
                }

                // IsStrictlyUnder leaves the unsupported entry's own change alone; that change
                // already carries the entry's own reason from the previous loop.
                if (comparer.IsStrictlyUnder(changes[index].Key.Path, unsupported.Key))
                {
                    changes[index] = changes[index] with { UnsupportedReason = InsideUnsupportedReason };
                }
            }
        }

        foreach (var target in dependencyTargets)
        {
            for (int index = 0; index < changes.Count; index++)
            {
                // Only changes strictly below a retyped path depend on it; the retyped change
                // itself gets no DependsOn.
                if (comparer.IsStrictlyUnder(changes[index].Key.Path, target))
                {
                    changes[index] = changes[index] with { DependsOn = target };
                }
            }
        }

        // Changes whose paths the comparer treats as one are reduced to the first by ordinal
        // relative path; when more than one shared the path, or a reported collision covers
        // it, that change is refused unless it already has a reason.
        var group = changes.GroupBy(static c => c.Key.Path, comparer);
        var reported = new List<FolderChange>(changes.Count);

        foreach (var same in group)
        {
            // Ordinal order makes the kept change the same one on every run, whatever order git
            // listed them in. For example, of "Notes.txt" and "notes.txt" the first is kept.
            var first = same.OrderBy(static c => c.RelativePath, StringComparer.Ordinal).First();
            // A path that lies at or under a collision the walk reported is refused even when only
            // one change stands at it here.
            bool collides = same.Count() > 1
                || walk.Collisions.Any(k => comparer.IsSameOrUnder(first.Key.Path, k));

            // An existing reason such as an unsupported-entry reason outranks the collision
            // reason.
            reported.Add(collides && first.UnsupportedReason is null
                ? first with { UnsupportedReason = CollisionReason }
                : first);
        }

        foreach (var change in reported)
        {
            // This check runs after grouping, so every kept path and its rename source are
            // checked, and any one failure throws for the whole report.
            RequireLoose(change.Key.Path, context);

            if (change.OriginalRelativePath is string origin)
            {
                RequireLoose(KeyOf(origin), context);
            }
        }

        // Sorting by the comparer first and then by ordinal path gives a stable order even when
        // the comparer ties.
        return reported
            .OrderBy(static c => c.Key.Path, comparer)
            .ThenBy(static c => c.RelativePath, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Marks each change as applied or not applied from the recorded applied changes, taking
    /// the latest record per path under the given comparer. Changes with no record are left
    /// as they are.
    /// </summary>
    /// <remarks>
    /// A change counts as applied only if the latest record at its path has the same type and
    /// content. A rename also has to agree with what was recorded at its source path.
    /// </remarks>
    public static IReadOnlyList<FolderChange> JoinApplied(
        IReadOnlyList<FolderChange> changes,
        IReadOnlyList<ManifestAppliedChange> applied,
        FolderPathComparer comparer)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(applied);
        ArgumentNullException.ThrowIfNull(comparer);

        // With nothing to join, the input list itself is returned, not a copy.
        if (applied.Count == 0 || changes.Count == 0)
        {
            return changes;
        }

        var last = new Dictionary<FolderPathKey, AppliedResult>(comparer);
        // Ordering by time lets a later record overwrite an earlier one at the same path, so only
        // the latest is kept.
        foreach (var record in applied.OrderBy(static c => c.At))
        {
            // A recorded rename marks its source as emptied, so a later check at that source reads
            // None.
            if (record.Kind == FolderChangeKind.Rename
                && record.OriginalPath is string origin
                && FolderPathKey.TryFrom(origin, out var source, out _)
                && !source.IsRoot)
            {
                // If the same record's destination matches its source under the comparer, the next
                // assignment overwrites this one.
                last[source] = new AppliedResult(FolderObjectType.None, null, record.RelativePath);
            }

            // Records whose path won't parse, or parses to the root, are skipped rather than
            // thrown on.
            if (FolderPathKey.TryFrom(record.RelativePath, out var destination, out _)
                && !destination.IsRoot)
            {
                last[destination] = new AppliedResult(
                    record.ResultFingerprint.Type, record.SessionBlobId,
                    record.RelativePath, record.OriginalPath);
            }
        }

        var joined = new List<FolderChange>(changes.Count);
        foreach (var change in changes)
        {
            // With no record, Apply stays as the change already had it.
            if (!last.TryGetValue(change.Key.Path, out var result))
            {
                joined.Add(change);
                continue;
            }

            bool holds = Holds(result, change);

            if (holds
                && change.Kind == FolderChangeKind.Rename
                && change.OriginalRelativePath is string from)
            {
                // Matching content at the destination isn't enough for a rename; the source side
                // has to agree as well.
                holds = RenameBroughtBack(change, from, result, last, comparer);
            }

            joined.Add(change with
            {
                Apply = holds ? FolderChangeApplyState.Applied : FolderChangeApplyState.NotApplied,
            });
        }

        return joined;
    }

    /// <summary>
    /// A change with no new blob, like a directory or a deletion, matches only a record that also
    /// has none. Blob ids compare ignoring case.
    /// </summary>
    private static bool Holds(AppliedResult result, FolderChange change)
    {
        return result.Type == change.NewType
            && (change.NewBlobId is null
                ? result.SessionBlobId is null
                : result.SessionBlobId is string bytes
                && string.Equals(change.NewBlobId, bytes, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the recorded results agree that a rename from <paramref name="from"/> has been
    /// carried out.
    /// </summary>
    private static bool RenameBroughtBack(
        FolderChange change,
        string from,
        AppliedResult result,
        Dictionary<FolderPathKey, AppliedResult> last,
        FolderPathComparer comparer)
    {
        // A source that won't parse or is the root can never count as brought back.
        if (!FolderPathKey.TryFrom(from, out var source, out _) || source.IsRoot)
        {
            return false;
        }

        // The latest record at the destination was itself a rename from the same source.
        if (result.OriginalPath is string supplanted
            && FolderPathKey.TryFrom(supplanted, out var replaced, out _)
            && comparer.Equals(replaced, source))
        {
            // A rename onto a path equal to its source, such as a case-only rename, needs the
            // exact spelling of both paths to match the record.
            return !comparer.Equals(source, change.Key.Path)
                || string.Equals(supplanted, from, StringComparison.Ordinal)
                && string.Equals(result.RelativePath, change.RelativePath, StringComparison.Ordinal);
        }

        // Otherwise the source has to be recorded as gone.
        return !comparer.Equals(source, change.Key.Path)
            && last.TryGetValue(source, out var held)
            && held.Type == FolderObjectType.None;
    }

    private sealed record AppliedResult(
        FolderObjectType Type,
        string? SessionBlobId,
        string RelativePath,
        string? OriginalPath = null);

    /// <summary>
    /// Only the four modes a loose-file snapshot can hold are accepted; a gitlink or any other mode
    /// throws.
    /// </summary>
    internal static FolderObjectType TypeOf(string mode)
    {
        return mode switch
        {
            NoMode => FolderObjectType.None,
            FileMode => FolderObjectType.File,
            ExecutableMode => FolderObjectType.ExecutableFile,
            LinkMode => FolderObjectType.Symlink,
            GitlinkMode => throw new InvalidOperationException(
                "The folder session's snapshot holds a nested repository entry, which it never should."),
            _ => throw new InvalidOperationException(
                "The folder session's snapshot holds an entry of a kind it never records."),
        };
    }

    private static bool IsLink(FolderObjectType type) => type == FolderObjectType.Symlink;

    private static FolderPathKey KeyOf(string path)
    {
        // The root is refused as well, since every change must name something inside the folder.
        if (!FolderPathKey.TryFrom(path, out var key, out _) || key.IsRoot)
        {
            throw new InvalidOperationException("git reported a path that is not one inside the folder.");
        }

        return key;
    }

    private static int Find(
        List<FolderChange> changes, FolderPathKey key, FolderPathComparer comparer)
    {
        return changes.FindIndex(c => comparer.Equals(c.Key.Path, key));
    }

    // A path that does not resolve to the loose files owner never belonged in this report,
    // so the normaliser refuses to answer at all.
    private static void RequireLoose(FolderPathKey key, FolderSnapshotContext context)
    {
        var owner = FolderPathOwnership.Resolve(key, context.RepositoryRoots,
            context.Exclusions, context.Comparer);

        if (owner is not { IsLooseFiles: true })
        {
            throw new InvalidOperationException(
                "The snapshot reported a change in a path that belongs to a repository or was excluded.");
        }
    }

    /// <summary>First item per key, rather than a throw on a duplicate.</summary>
    private static Dictionary<FolderPathKey, T> ToDictionaryFirst<T>(
        this IEnumerable<T> source,
        Func<T, FolderPathKey> key,
        FolderPathComparer comparer)
    {
        var dictionary = new Dictionary<FolderPathKey, T>(comparer);

        foreach (var item in source)
        {
            // TryAdd keeps the first item for a key and ignores later ones.
            dictionary.TryAdd(key.Invoke(item), item);
        }

        return dictionary;
    }

    private sealed class Facts
    {
        private readonly FolderPathComparer _comparer;
        private readonly Dictionary<FolderPathKey, LooseBaselineEntry> _baseline;
        private readonly HashSet<FolderPathKey> _baselineFolders;
        private readonly Dictionary<string, FolderSnapshotItem> _tracked;

        public Facts(FolderSnapshotWalk walk, FolderSnapshotContext context)
        {
            _comparer = context.Comparer;
            _baseline = new Dictionary<FolderPathKey, LooseBaselineEntry>(_comparer);
            _baselineFolders = new HashSet<FolderPathKey>(_comparer);
            BaselineEmpty = new Dictionary<FolderPathKey, LooseBaselineEntry>(_comparer);

            foreach (var entry in context.Baseline)
            {
                // Unlike KeyOf, From is used here without a root check, as these paths come from
                // the recorded baseline.
                var key = FolderPathKey.From(entry.RelativePath);
                _baseline.TryAdd(key, entry);

                if (entry.Fingerprint.Type == FolderObjectType.Directory)
                {
                    // A baseline directory entry is one the baseline recorded explicitly; those
                    // are the empty folders that may later be reported deleted.
                    BaselineEmpty.TryAdd(key, entry);
                    _baselineFolders.Add(key);
                }

                var parts = key.Components;

                // Starting at one and stopping before the last component adds each proper
                // ancestor. For example, "a/b/c" adds "a" and "a/b".
                for (int i = 1; i < parts.Count; i++)
                {
                    _baselineFolders.Add(FolderPathKey.From(string.Join('/', parts.Take(i))));
                }
            }

            // Tracked items are looked up by git path under ordinal comparison, as diff paths are
            // spelled.
            _tracked = new Dictionary<string, FolderSnapshotItem>(StringComparer.Ordinal);

            foreach (var item in walk.Items.Where(static i => i.IsTracked))
            {
                _tracked.TryAdd(item.GitPath, item);
            }
        }

        public Dictionary<FolderPathKey, LooseBaselineEntry> BaselineEmpty { get; }

        /// <summary>
        /// Whether the baseline recorded a folder at this path, or a recorded path runs
        /// through it.
        /// </summary>
        public bool WasFolder(FolderPathKey key) => _baselineFolders.Contains(key);

        /// <summary>
        /// The baseline's type at a path: a recorded entry's type when it has one, otherwise
        /// Directory if a recorded path runs through it, otherwise None.
        /// </summary>
        public FolderObjectType BaselineTypeAt(FolderPathKey key)
        {
            return _baseline.TryGetValue(key, out var found)
                ? found.Fingerprint.Type
                : _baselineFolders.Contains(key) ? FolderObjectType.Directory
                : FolderObjectType.None;
        }

        public FolderChange Make(
            FolderChangeKind kind,
            string path,
            string? originalPath,
            string oldMode,
            string newMode,
            string? oldBlobId,
            string? newBlobId,
            int? similarity)
        {
            // Every path goes through KeyOf, so a bad or root path from git throws here.
            var key = KeyOf(path);
            var oldType = TypeOf(oldMode);
            var newType = TypeOf(newMode);
            // Without a rename source the old size is looked up at the path itself; with one, at
            // the source.
            var originalKey = originalPath is null ? key : KeyOf(originalPath);

            return new FolderChange(
                new FolderChangeKey(FolderChangeOwner.LooseFiles, key),
                FolderTransferMode.FilesystemOverwrite,
                path,
                path,
                originalPath,
                originalPath,
                kind,
                oldType,
                newType,
                oldMode == NoMode ? null : oldMode,
                newMode == NoMode ? null : newMode,
                oldBlobId,
                newBlobId,
                oldType is FolderObjectType.File or FolderObjectType.ExecutableFile
                    && _baseline.TryGetValue(originalKey, out var baseline)
                    ? baseline.Fingerprint.Size
                    : null,
                newType is FolderObjectType.File or FolderObjectType.ExecutableFile
                    && _tracked.TryGetValue(path, out var entry)
                    ? entry.Size
                    : null,
                kind == FolderChangeKind.Rename ? similarity : null,
                kind == FolderChangeKind.Rename && _comparer.Equals(originalKey, key),
                false,
                null, FolderChangeConflict.NotChecked, null, false, FolderChangeApplyState.NotApplied, null);
        }

        /// <summary>
        /// A change built without a diff record, so it carries no modes, blob ids, sizes or
        /// similarity.
        /// </summary>
        public FolderChange Folder(
            FolderChangeKind kind,
            string path,
            FolderPathKey key,
            FolderObjectType oldType,
            FolderObjectType newType)
        {
            return new FolderChange(
                new FolderChangeKey(FolderChangeOwner.LooseFiles, key),
                FolderTransferMode.FilesystemOverwrite,
                path,
                path,
                null,
                null,
                kind,
                oldType,
                newType,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                false,
                null, FolderChangeConflict.NotChecked, null, false, FolderChangeApplyState.NotApplied, null);
        }
    }
}
