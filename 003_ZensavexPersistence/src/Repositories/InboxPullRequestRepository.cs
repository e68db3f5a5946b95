/*
 * Queries inbox pull requests for an account by reason, retirement and state, finds other rows for
 * the same external PR, and loads a PR's child collections on demand. The open and terminal
 * listings both skip retired rows and split on state: Open or Draft versus Merged or Closed. Reads
 * return tracked entities, so LoadActivityAsync and LoadChecksAsync fill collections on an
 * instance the context already holds, and Add's insert waits for the next save.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class InboxPullRequestRepository : IInboxPullRequestRepository
{
    private readonly ZensavexDbContext _db;

    public InboxPullRequestRepository(ZensavexDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Includes retired and terminal PRs; only the Mine reason is filtered.
    /// </summary>
    public async Task<IReadOnlyList<InboxPullRequest>> ListMineForAccountAsync(Guid integrationAccountId,
        CancellationToken cancellationToken = default)
    {
        return await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId && p.Reason == InboxPrReason.Mine)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<InboxPullRequest>> ListOpenForAccountAsync(Guid integrationAccountId,
        InboxPrReason reason, CancellationToken cancellationToken = default)
    {
        // RetiredAt == null drops retired rows; a Merged or Closed row is not listed here and,
        // when its reason is Mine, is returned by ListTerminalUnretiredForAccountAsync instead.
        return await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId && p.Reason == reason && p.RetiredAt == null
                        && (p.State == PullRequestState.Open || p.State == PullRequestState.Draft))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Only Mine PRs are considered here, unlike the open listing, which takes any reason.
    /// </summary>
    public async Task<IReadOnlyList<InboxPullRequest>> ListTerminalUnretiredForAccountAsync(Guid integrationAccountId,
        CancellationToken cancellationToken = default)
    {
        return await _db.InboxPullRequests
            .Where(p => p.IntegrationAccountId == integrationAccountId && p.Reason == InboxPrReason.Mine && p.RetiredAt == null
                        && (p.State == PullRequestState.Merged || p.State == PullRequestState.Closed))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Matches every other row with the same Provider and ExternalId, across all accounts and
    /// reasons since neither is filtered; the PR's own row is excluded by Id.
    /// </summary>
    public async Task<IReadOnlyList<InboxPullRequest>> ListSiblingsAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default)
    {
        return await _db.InboxPullRequests
            .Where(p => p.Provider == pullRequest.Provider && p.ExternalId == pullRequest.ExternalId && p.Id != pullRequest.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Runs one query per collection, in sequence, filling Reviews, Comments and Events on the
    /// given instance.
    /// </summary>
    public async Task LoadActivityAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default)
    {
        await _db.Entry(pullRequest).Collection(p => p.Reviews).LoadAsync(cancellationToken);
        await _db.Entry(pullRequest).Collection(p => p.Comments).LoadAsync(cancellationToken);
        await _db.Entry(pullRequest).Collection(p => p.Events).LoadAsync(cancellationToken);
    }

    /// <summary>
    /// Kept apart from LoadActivityAsync so callers needing only check results skip the three
    /// activity queries.
    /// </summary>
    public async Task LoadChecksAsync(InboxPullRequest pullRequest, CancellationToken cancellationToken = default)
    {
        await _db.Entry(pullRequest).Collection(p => p.Checks).LoadAsync(cancellationToken);
    }

    public async Task<InboxPullRequest?> FindAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _db.InboxPullRequests.FindAsync([id], cancellationToken);
    }

    public void Add(InboxPullRequest pullRequest)
    {
        _db.InboxPullRequests.Add(pullRequest);
    }
}
