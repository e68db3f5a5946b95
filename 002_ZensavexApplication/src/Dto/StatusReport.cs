/*
 * Bundles repository and worktree rows with a count of open pull requests.
 */
namespace Zensavex.Application.Dto;

public record StatusReport(
    IReadOnlyList<RepositoryListItem> Repositories,
    IReadOnlyList<WorktreeListItem> Worktrees,
    int OpenPullRequestsForMe);
