/*
 * Serves inbox pull request queries for each integration account, split by inbox reason, by state
 * and by whether a row is retired, and loads child collections on demand. The open lists cover
 * Open and Draft for any given reason. The terminal lists cover Merged and Closed for Mine only.
 * Add stages a row for a later save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class InboxPullRequestRepository : IInboxPullRequestRepository
{
    private readonly ZensavexDbContext _db;
    public InboxPullRequestRepository(ZensavexDbContext db) => _db = db;

    /// <summary>
    /// Returns every Mine row for the account, whatever its state or RetiredAt value.
    /// </summary>
    public async Task<IReadOnlyList<InboxPullRequest>> ListMineForAccountAsync(
        Guid integrationAccountId, CancellationToken cancellationToken = default)
        => await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId &&
                        p.Reason == InboxPrReason.Mine)
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<InboxPullRequest>> ListOpenForAccountAsync(
        Guid integrationAccountId, InboxPrReason reason, CancellationToken cancellationToken = default)
        => await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId &&
                        p.Reason == reason &&
                        p.RetiredAt == null &&
                        (p.State == PullRequestState.Open || p.State == PullRequestState.Draft))
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<InboxPullRequest>> ListTerminalUnretiredForAccountAsync(
        Guid integrationAccountId, CancellationToken cancellationToken = default)
        => await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId &&
                        p.Reason == InboxPrReason.Mine &&
                        p.RetiredAt == null &&
                        (p.State == PullRequestState.Merged || p.State == PullRequestState.Closed))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Finds the other rows with the same provider and ExternalId across all accounts and reasons,
    /// leaving out the given row by its Id.
    /// </summary>
    public async Task<IReadOnlyList<InboxPullRequest>> ListSiblingsAsync(
        InboxPullRequest pullRequest, CancellationToken cancellationToken = default)
        => await _db.InboxPullRequests
            .Where(p => p.Provider == pullRequest.Provider &&
                        p.ExternalId == pullRequest.ExternalId &&
                        p.Id != pullRequest.Id)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Fills Reviews, Comments and Events on the given entity. The loads are awaited one at a time
    /// because a DbContext does not allow concurrent operations.
    /// </summary>
    public async Task LoadActivityAsync(
        InboxPullRequest pullRequest, CancellationToken cancellationToken = default)
    {
        await _db.Entry(pullRequest).Collection(p => p.Reviews).LoadAsync(cancellationToken);
        await _db.Entry(pullRequest).Collection(p => p.Comments).LoadAsync(cancellationToken);
        await _db.Entry(pullRequest).Collection(p => p.Events).LoadAsync(cancellationToken);
    }

    /// <summary>
    /// Loads Checks separately from LoadActivityAsync, so a caller that needs both must call both.
    /// </summary>
    public Task LoadChecksAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default)
        => _db.Entry(pullRequest).Collection(p => p.Checks).LoadAsync(cancellationToken);

    /// <summary>
    /// Checks the change tracker first and queries only on a miss; returns null when no row has
    /// this id.
    /// </summary>
    public async Task<InboxPullRequest?> FindAsync(Guid id, CancellationToken cancellationToken = default)
        => await _db.InboxPullRequests.FindAsync([id], cancellationToken);

    public void Add(InboxPullRequest pullRequest) => _db.InboxPullRequests.Add(pullRequest);
}
