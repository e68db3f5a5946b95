/*
 * Reads PullRequest rows scoped by integration account and repository, and offers lookups that
 * eagerly load related entities to different depths. FindWithRepositoryAsync loads only
 * Repository, while FindWithContextAsync also loads IntegrationAccount. Comments are loaded either
 * onto a pull request or, from the comment side, together with their parent pull request. Add
 * stages a new row for a later save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class PullRequestRepository : IPullRequestRepository
{
    private readonly ZensavexDbContext _db;
    public PullRequestRepository(ZensavexDbContext db) => _db = db;

    /// <summary>
    /// Returns every pull request for the account and repository pair, in any state and with no
    /// ordering.
    /// </summary>
    public async Task<IReadOnlyList<PullRequest>> ListForSyncAsync(
        Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default)
        => await _db.PullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId &&
                        p.RepositoryId == repositoryId)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// ExternalId is matched within one account only, so the same external id under another account
    /// is a separate row.
    /// </summary>
    public Task<PullRequest?> FindByExternalIdAsync(
        Guid integrationAccountId, string externalId, CancellationToken cancellationToken = default)
        => _db.PullRequests.FirstOrDefaultAsync(
            p => p.IntegrationAccountId == integrationAccountId && p.ExternalId == externalId,
            cancellationToken);

    public Task<PullRequest?> FindWithRepositoryAsync(
        Guid pullRequestId, CancellationToken cancellationToken = default)
        => _db.PullRequests
            .Include(p => p.Repository)
            .FirstOrDefaultAsync(p => p.Id == pullRequestId, cancellationToken);

    public Task<PullRequest?> FindWithContextAsync(
        Guid pullRequestId, CancellationToken cancellationToken = default)
        => _db.PullRequests
            .Include(p => p.Repository)
            .Include(p => p.IntegrationAccount)
            .FirstOrDefaultAsync(p => p.Id == pullRequestId, cancellationToken);

    public Task LoadCommentsAsync(PullRequest pullRequest, CancellationToken cancellationToken = default)
        => _db.Entry(pullRequest).Collection(p => p.Comments).LoadAsync(cancellationToken);

    /// <summary>
    /// Loads the comment's PullRequest but not that pull request's Repository or
    /// IntegrationAccount; use FindWithContextAsync for those.
    /// </summary>
    public Task<PullRequestComment?> FindCommentWithPullRequestAsync(
        Guid pullRequestCommentId, CancellationToken cancellationToken = default)
        => _db.PullRequestComments
            .Include(c => c.PullRequest)
            .FirstOrDefaultAsync(c => c.Id == pullRequestCommentId, cancellationToken);

    public void Add(PullRequest pullRequest) => _db.PullRequests.Add(pullRequest);
}
