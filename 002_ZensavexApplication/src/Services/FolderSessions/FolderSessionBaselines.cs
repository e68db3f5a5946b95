namespace Zensavex.Application.Services.FolderSessions;

using Zensavex.Domain.Enums;
using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.ValueObjects;

/// <summary>
///     Per-path baseline state for session apply (LOOSE.md section 15.11.4).
/// </summary>
internal sealed class FolderSessionBaselines
{
    // Per-path Baseline (§15.8): the fingerprint at session start, from the
    // stream's baseline snapshot.
    private readonly Dictionary<FolderPathKey, LooseObjectFingerprint> _baseline;

    // Every folder the traversal knows exists, whatever the baseline says.
    // Baseline absence is only this map's complement: a directory `walk`
    // caught mid-write counts as absent in the baseline, and must still stand
    // as a parent when a later session path depends on it.
    private readonly HashSet<FolderPathKey> _folders;

    // Per-path baseline advanced by this invocation's applied changes.
    private readonly Dictionary<FolderPathKey, LooseObjectFingerprint> _applied;

    private FolderSessionBaselines(
        Dictionary<FolderPathKey, LooseObjectFingerprint> baseline,
        HashSet<FolderPathKey> folders,
        Dictionary<FolderPathKey, LooseObjectFingerprint> applied)
    {
        _baseline = baseline;
        _folders = folders;
        _applied = applied;
    }

    public static FolderSessionBaselines From(
        FolderSessionManifest manifest,
        IReadOnlyList<LooseBaselineEntry> baseline,
        FolderPathComparer comparer)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(comparer);

        var baselineMap = new Dictionary<FolderPathKey, LooseObjectFingerprint>(comparer);
        var folders = new HashSet<FolderPathKey>(comparer);
        FolderPathKey key; string? reason;
        foreach (var entry in baseline)
        {
            // Unparseable and root paths have no place in the per-path maps, so they are skipped
            // without error.
            if (!FolderPathKey.TryFrom(entry.RelativePath, out key!, out reason) || key.IsRoot)
                continue;
            // TryAdd keeps the first entry for a path; a later duplicate that the comparer treats
            // as equal is dropped.
            baselineMap.TryAdd(key, entry.Fingerprint);

            // A file at "a/b/c" proves directories "a" and "a/b" exist, and that
            // hides them from the baseline walk (contained wins, §15.11.3) —
            // leaving a deletion under one with no parent to stand on. Register
            // every proper prefix.
            var components = key.Components;
            // Depth runs up to but not including the full path, so only proper prefixes are added:
            // "a/b/c" yields "a" and "a/b". A single-component path adds nothing.
            for (var depth = 1; depth < components.Count; depth++)
                folders.Add(FolderPathKey.From(string.Join('/', components.Take(depth))));
        }

        var applied = new Dictionary<FolderPathKey, LooseObjectFingerprint>(comparer);
        // Replaying in time order lets the latest change to a path win, since each write
        // overwrites the previous entry.
        foreach (var change in manifest.AppliedChanges.OrderBy(c => c.At))
        {
            // A move empties its original path, so that path's applied state becomes absent before
            // the destination is recorded.
            if (change.Kind == FolderChangeKind.Rename && change.OriginalPath is { } originalPath
                                                      && FolderPathKey.TryFrom(originalPath, out var fromKey, out _)
                                                      && !fromKey.IsRoot)
                applied[fromKey] = LooseObjectFingerprint.Absent;

            if (FolderPathKey.TryFrom(change.RelativePath, out var key2, out _) && !key2.IsRoot)
                applied[key2] = change.ResultFingerprint.ToFingerprint();
        }

        return new FolderSessionBaselines(baselineMap, folders, applied);
    }

    public LooseObjectFingerprint Baseline(FolderPathKey key)
    {
        if (_baseline.TryGetValue(key, out var value))
            return value;

        // Not in the baseline, but a traversal found it: it existed then.
        return _folders.Contains(key) ? DirectoryFingerprint : LooseObjectFingerprint.Absent;
    }

    public LooseObjectFingerprint EffectiveSourceBaseline(FolderPathKey key)
    {
        LooseObjectFingerprint? appliedBaseline = _applied.TryGetValue(key, out var applied)
            ? applied
            : null;

        var baseline = Baseline(key);
        // An absent baseline is passed as null, letting the conflict rules treat "absent" and
        // "unknown" the same way when nothing was applied.
        return LooseConflictRules.EffectiveBaseline(appliedBaseline, baseline is not null && !baseline.IsAbsent ? baseline : null);
    }

    // A stand-in for "exists, and we will not move it": directories are never
    // hashed (§15.11.8), so there is no real hash to record. It only has to be
    // non-absent.
    private static readonly LooseObjectFingerprint DirectoryFingerprint = new(FolderObjectType.Directory, 0L, null, null, null);
}
