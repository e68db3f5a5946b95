using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
///     The current scan's ordered change output plus the identity the
///     reconcile needs to match it back to the manifest: the widened observation,
///     the discovered roots and exclusions, and the matching comparer.
/// </summary>
/// <param name="Set">
///     The scan's groups — one group per registered repository, followed by the
///     loose snapshot group last.
/// </param>
/// <param name="Manifest">The session whose membership the set was produced against.</param>
/// <param name="Paths">The session's on-disk layout.</param>
/// <param name="Loose">
///     The session folder's own snapshot context — what the last group was diffed
///     against — when it still resembles the scanned folder; otherwise <c>null</c>,
///     meaning no loose membership could be recorded. Carried one level up so a
///     repository contributed by <see cref="FolderSessions.RepositoryMembershipReconciler" />
///     can be appended as another group and diffed against this context without
///     re-resolving it.
/// </param>
internal sealed record CompositeChanges(FolderChangeSet Set, FolderSessionManifest Manifest, FolderSessionPaths Paths,
    FolderSnapshotContext Loose, IReadOnlyList<FolderRepositoryRoot> Roots, IReadOnlyList<FolderPathKey> Exclusions,
    FolderPathComparer Comparer, IReadOnlyList<FolderSessionReviewRepository> Repositories)
{
    /// <summary>The trailing loose-folder group, whatever repositories precede it.</summary>
    public FolderChangeGroup LooseGroup => Set.Groups[^1];

    /// <summary>
    ///     Returns a copy of this value whose loose group carries <paramref name="changes" /> rather than
    ///     its scanned output — any previously merged repository groups become the prefix and the loose
    ///     group stays last, exactly as <see cref="RepositoryMembershipReconciler" /> expects them. The
    ///     set's scan duration is unchanged, since the loose group is already part of what was measured.
    /// </summary>
    public CompositeChanges WithLooseChanges(IReadOnlyList<FolderChange> changes)
    {
        // Every group but the last is kept as is and only the loose group is replaced, so
        // repository groups stay in front and the loose group stays last. An empty Groups list
        // would make the Take count negative and the index fail, so callers always have at least
        // the loose group.
        var groups = Set.Groups.Take(Set.Groups.Count - 1).Append(LooseGroup with { Changes = changes }).ToList();
        // ObservedAtUtc and Duration are copied from the current set rather than measured again,
        // and the roots, exclusions and comparer come from this value so the rebuilt set matches
        // the manifest the same way.
        return this with { Set = FolderChangeSet.Create(Set.SessionId, groups, Roots, Exclusions, Comparer, Set.ObservedAtUtc, Set.Duration) };
    }
}
