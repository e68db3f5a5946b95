/*
 * Provides lookups and inserts for pull requests and their comments through one shared
 * ZensavexDbContext. No query uses AsNoTracking, so the returned entities are tracked, and edits
 * to them are written when the caller saves that context. The Find variants differ only in which
 * navigations they load eagerly.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class PullRequestRepository : IPullRequestRepository
{
    private readonly ZensavexDbContext _db;
    public PullRequestRepository(ZensavexDbContext db) { _db = db; }

    /// <summary>Lightweight list of one repository's pull requests for one
    /// integration account. No navigation loads.</summary>
    public async Task<IReadOnlyList<PullRequest>> ListForSyncAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default)
        => await _db.PullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId && p.RepositoryId == repositoryId)
            .ToListAsync(cancellationToken);
    /// <summary>
    /// The external id is matched within one integration account, so the same external id under two
    /// accounts gives two separate rows. The query has no ordering, so if several rows match, which
    /// one is returned is unspecified. It returns null when nothing matches.
    /// </summary>
    public Task<PullRequest?> FindByExternalIdAsync(Guid integrationAccountId, string externalId, CancellationToken cancellationToken = default)
        => _db.PullRequests.FirstOrDefaultAsync(p => p.IntegrationAccountId == integrationAccountId && p.ExternalId == externalId, cancellationToken);
    public Task<PullRequest?> FindWithRepositoryAsync(Guid pullRequestId, CancellationToken cancellationToken = default)
        => _db.PullRequests.Include(p => p.Repository)
            .FirstOrDefaultAsync(p => p.Id == pullRequestId, cancellationToken);
    /// <summary>
    /// Loads both Repository and IntegrationAccount in the same query, for callers that need
    /// account details as well as repository details.
    /// </summary>
    public Task<PullRequest?> FindWithContextAsync(Guid pullRequestId, CancellationToken cancellationToken = default)
        => _db.PullRequests.Include(p => p.Repository).Include(p => p.IntegrationAccount)
            .FirstOrDefaultAsync(p => p.Id == pullRequestId, cancellationToken);

    /// <summary>
    /// Explicitly fills Comments on an instance already in hand, such as one returned by the Find
    /// methods here, rather than loading comments up front in every query.
    /// </summary>
    public Task LoadCommentsAsync(PullRequest pullRequest, CancellationToken cancellationToken = default)
        => _db.Entry(pullRequest).Collection(p => p.Comments).LoadAsync(cancellationToken);
    public Task<PullRequestComment?> FindCommentWithPullRequestAsync(Guid pullRequestCommentId, CancellationToken cancellationToken = default)
        => _db.PullRequestComments.Include(c => c.PullRequest).FirstOrDefaultAsync(c => c.Id == pullRequestCommentId, cancellationToken);
    /// <summary>
    /// Only stages the insert; the row is written when the context is saved.
    /// </summary>
    public void Add(PullRequest pullRequest) => _db.PullRequests.Add(pullRequest);
}
