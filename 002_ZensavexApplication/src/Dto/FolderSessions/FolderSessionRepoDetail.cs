using Zensavex.Application.Services.FolderSessions;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Auditable detail for one materialized repository inside a v2 folder session.
/// </summary>
/// <param name="RelativePath">Root-relative path of the source repository working tree.</param>
/// <param name="Step">The stepped-apply step this repository reached.</param>
/// <param name="RepositoryId">Zensavex's pinned identity for the repository, if assigned.</param>
/// <param name="WorktreeId">The session worktree row id, if one was created.</param>
/// <param name="WorktreePath">The dedicated worktree path, if one was created.</param>
/// <param name="SessionBranch">Exact session branch, if one was created.</param>
/// <param name="SourceBranch">Exact source branch checked out when provisioning began.</param>
/// <param name="BaselineCommit">Materialized baseline commit, if recorded.</param>
/// <param name="SourceWasDirty">True when loose source changes were staged into the
/// session's initial commit.</param>
/// <param name="CarriedFileCount">Number of paths carried into the session baseline.</param>
public sealed record FolderSessionRepoDetail(
    string RelativePath,
    FolderRepoPreparationStep Step,
    Guid? RepositoryId,
    Guid? WorktreeId,
    string? WorktreePath,
    string? SessionBranch,
    string? SourceBranch,
    string? BaselineCommit,
    bool SourceWasDirty,
    int CarriedFileCount)
{
    /// <summary>
    /// True when the repository still needs replacement-session merge-forward after
    /// provisioning.
    /// </summary>
    public bool HasPendingMerge { get; init; }
}
