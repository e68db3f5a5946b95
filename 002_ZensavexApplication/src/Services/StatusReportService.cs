/*
 * Builds a read-only snapshot of every stored repository and worktree, plus a count of open pull
 * requests where the current user is author or reviewer. Three untracked queries run one after
 * another on the shared context, and their rows are then mapped to list items. Worktree counts per
 * repository are grouped in memory from the worktree rows.
 */
using Zensavex.Application.Dto;

using Zensavex.Domain.Entities;
using Zensavex.Persistence;

using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

public sealed class StatusReportService : IStatusReportService
{
    private readonly ZensavexDbContext _db;

    public StatusReportService(ZensavexDbContext db) => _db = db;

    public async Task<StatusReport> GetReportAsync(CancellationToken cancellationToken = default)
    {
        var repoRows = await _db.Repositories
            .AsNoTracking()
            .OrderBy(r => r.CanonicalPath)
            .ToListAsync(cancellationToken);

        // Within each repository, the primary worktree sorts first and the rest follow in creation
        // order.
        var worktreeRows = await _db.Worktrees
            .AsNoTracking()
            .OrderBy(w => w.RepositoryId)
            .ThenByDescending(w => w.IsPrimary)
            .ThenBy(w => w.CreatedAt)
            .ToListAsync(cancellationToken);

        var worktreeCountByRepo = worktreeRows
            .GroupBy(w => w.RepositoryId)
            .ToDictionary(g => g.Key, g => g.Count());

        // A repository with no worktree rows gets a count of zero. Visibility is always reported
        // as unknown here.
        var repositories = repoRows.Select(r => new RepositoryListItem(
            r.Id, r.CanonicalPath, RepoService.DeriveDisplayName(r.CanonicalPath, r.IsBare), r.DefaultBranch,
            r.Status, r.ProviderHint,
            worktreeCountByRepo.TryGetValue(r.Id, out int wtCount) ? wtCount : 0,
            r.LastSeenAt,
            r.IsBare,
            Zensavex.Domain.Enums.RepositoryVisibility.Unknown,
            r.LastAgentActivityAt)).ToList();

        // The activity time fills both timestamp slots, and the cloud session fields are always
        // null.
        var worktrees = worktreeRows.Select(w => new WorktreeListItem(
            w.Id, w.RepositoryId, w.Path, w.BranchName, w.HeadSha,
            w.IsPrimary, w.IsLocked, w.LockReason, w.IsPrunable, w.PrunableReason,
            w.LastActivityAt, w.LastActivityAt,
            w.Purpose == Zensavex.Domain.Enums.WorktreePurpose.Agent,
            w.SourceIssueNumber,
            w.SourceIssueTitle,
            w.HarnessKind,
            CloudSessionId: null,
            CloudSessionUrl: null,
            w.SourceIssueUrl,
            w.Purpose == Zensavex.Domain.Enums.WorktreePurpose.Main)).ToList();

        // The count is computed by the database, so no pull request rows are loaded.
        int openPrCount = await _db.PullRequests.AsNoTracking()
            .CountAsync(p => p.State == Zensavex.Domain.Enums.PullRequestState.Open
                          && (p.ReviewerIsMe || p.AuthorIsMe), cancellationToken);

        return new StatusReport(repositories, worktrees, openPrCount);
    }
}
