using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>
/// One detection pass: a snapshot lives for this one preview.
/// </summary>
public sealed class FolderChangeSet
{
    private readonly Dictionary<FolderChangeKey, FolderChange> _byKey;

    private FolderChangeSet(
        Guid sessionId,
        IReadOnlyList<FolderChangeGroup> groups,
        DateTime observedAtUtc,
        TimeSpan duration,
        Dictionary<FolderChangeKey, FolderChange> byKey)
    {
        SessionId = sessionId;
        Groups = groups;
        ObservedAtUtc = observedAtUtc;
        Duration = duration;
        _byKey = byKey;
    }

    public Guid SessionId { get; }

    public IReadOnlyList<FolderChangeGroup> Groups { get; }

    /// <summary>
    /// The point in time Zensavex read the filesystem.
    /// </summary>
    public DateTime ObservedAtUtc { get; }

    public TimeSpan Duration { get; }

    /// <summary>
    /// Builds the set, refusing anything that would let one section apply
    /// another, or refile a change under the wrong owner.
    /// </summary>
    public static FolderChangeSet Create(
        Guid sessionId,
        IReadOnlyList<FolderChangeGroup> groups,
        IReadOnlyList<FolderRepositoryRoot> roots,
        IReadOnlyList<FolderPathKey> exclusions,
        FolderPathComparer comparer,
        DateTime observedAtUtc,
        TimeSpan duration)
    {
        // Roots and exclusions are checked first, because every change below is resolved against
        // them to find its real owner.
        FolderPathOwnership.ValidateRoots(roots, exclusions, comparer);
        for (var i = 0; i < groups.Count; i++)
        {
            // Each pair is compared once with the path comparer, so two owners that differ only in
            // a way the comparer ignores still count as duplicates.
            for (var j = i + 1; j < groups.Count; j++)
            {
                if (FolderChangeKey.SameOwner(groups[i].Owner, groups[j].Owner, comparer))
                {
                    throw new InvalidOperationException(
                        "Two change groups of a folder session have the same owner.");
                }
            }
        }

        // The dictionary uses the same path comparer, so lookups and duplicate detection agree
        // with the owner checks above.
        var byKey = new Dictionary<FolderChangeKey, FolderChange>(
            FolderChangeKey.Comparer(comparer));

        foreach (var group in groups)
        {
            foreach (var change in group.Changes)
            {
                if (!FolderChangeKey.SameOwner(change.Key.Owner, group.Owner, comparer))
                {
                    throw new InvalidOperationException(
                        "A change was filed under another owner's group.");
                }

                // A null owner means the path falls under an exclusion, so such a change is
                // refused rather than dropped.
                var owner = FolderPathOwnership.Resolve(change.Key.Path, roots, exclusions, comparer);
                if (owner is null)
                {
                    throw new InvalidOperationException(
                        "A change was reported for an excluded path.");
                }

                // The owner named on the change must match the one resolved from its path, which
                // stops a change from being refiled under a neighbouring root.
                if (!FolderChangeKey.SameOwner(owner.Value, change.Key.Owner, comparer))
                {
                    throw new InvalidOperationException(
                        "A change was attributed to an owner that does not own its path.");
                }

                // TryAdd fails on a key already seen in any group, so the same change reported
                // twice throws instead of overwriting.
                if (!byKey.TryAdd(change.Key, change))
                {
                    throw new InvalidOperationException(
                        "The same change was reported twice.");
                }
            }
        }

        return new FolderChangeSet(sessionId, groups, observedAtUtc, duration, byKey);
    }

    /// <summary>
    /// The change a user selected, or null when it is no longer in the
    /// set, which is what a stale selection has to be treated as.
    /// </summary>
    public FolderChange? Find(FolderChangeKey key)
    {
        return _byKey.GetValueOrDefault(key);
    }
}
