using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces.Git;

/// <summary>
/// The session-boundary snapshot mechanism (ADR-041): a persistent repo holds the frozen
/// git-side baseline. Everything here runs <c>git</c> against that snapshot repo, not
/// against a user worktree.
/// </summary>
public interface IGitSnapshot
{
    /// <summary>
    /// Inspection result for <paramref name="location"/>: whether the git dir exists, whether
    /// it has commits (HEAD resolves), and the current tracked state.
    /// </summary>
    Task<SnapshotRepoState> InspectSnapshotAsync(SnapshotRepoLocation location, CancellationToken cancellationToken = default);

    /// <summary>
    /// Initializes the persistent snapshot repo at <paramref name="location"/>, applying the
    /// supplied isolation <paramref name="rules"/>.
    /// </summary>
    Task InitSnapshotAsync(SnapshotRepoLocation location, SnapshotIsolationRules rules, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages <paramref name="relativePaths"/> of <paramref name="workload"/> into the snapshot
    /// repo's baseline.
    /// </summary>
    Task AddToSnapshotBaselineAsync(SnapshotRepoLocation location, IReadOnlyList<string> relativePaths, SnapshotWorkload workload, CancellationToken cancellationToken = default);

    /// <summary>
    /// Commits the staged baseline with <paramref name="message"/> at <paramref name="committedAt"/>
    /// and returns the resulting commit.
    /// </summary>
    Task<string> CommitSnapshotBaselineAsync(SnapshotRepoLocation location, string message, DateTimeOffset committedAt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the tree at <paramref name="commit"/> of the persistent snapshot repo
    /// (<c>git ls-tree -r -t &lt;commit&gt;</c>). Returns <c>null</c> when the caller must skip.
    /// </summary>
    Task<IReadOnlyList<SnapshotTreeEntry>?> ListSnapshotTreeAsync(SnapshotRepoLocation location, string commit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the temp index at <paramref name="scratchIndexPath"/> to <paramref name="baselineCommit"/>'s
    /// version, removes <paramref name="removedPaths"/> and stages <paramref name="presentPaths"/>
    /// for <paramref name="workload"/>.
    /// </summary>
    Task StageSnapshotScratchAsync(SnapshotRepoLocation location, string scratchIndexPath, string baselineCommit, IReadOnlyList<string> removedPaths, IReadOnlyList<string> presentPaths, SnapshotWorkload workload, CancellationToken cancellationToken = default);

    /// <summary>
    /// Diffs <paramref name="scratchIndexPath"/>'s staged tree against
    /// <paramref name="baselineCommit"/>'s tree.
    /// </summary>
    Task<SnapshotDiff> DiffSnapshotScratchAsync(SnapshotRepoLocation location, string scratchIndexPath, string baselineCommit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the unified diff for <paramref name="relativePaths"/> between
    /// <paramref name="baselineCommit"/>'s tree and <paramref name="scratchIndexPath"/>'s staged
    /// tree in the snapshot repo.
    /// </summary>
    Task<string> GetSnapshotPatchAsync(SnapshotRepoLocation location, string scratchIndexPath, string baselineCommit, IReadOnlyList<string> relativePaths, CancellationToken cancellationToken = default);

    /// <summary>
    /// Raw blob bytes for one object id, capped by <paramref name="maxBytes"/>.
    /// </summary>
    Task<byte[]> ReadSnapshotBlobAsync(SnapshotRepoLocation location, string objectId, long maxBytes, CancellationToken cancellationToken = default);
}
