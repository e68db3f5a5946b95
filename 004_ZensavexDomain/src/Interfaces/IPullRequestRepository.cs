using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Repository seam for tracked pull requests; lookups return null rather than throwing when nothing
/// matches.
/// </summary>
public interface IPullRequestRepository
{
    /// <summary>
    /// Returns the pull requests one repository holds under one integration account, the set a sync
    /// pass compares against.
    /// </summary>
    Task<IReadOnlyList<PullRequest>> ListForSyncAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// An external id is only unique within one integration account, so both keys are needed to
    /// find a match.
    /// </summary>
    Task<PullRequest?> FindByExternalIdAsync(Guid integrationAccountId, string externalId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads a tracked pull request by id with its Repository navigation populated.
    /// Used by the PR Inbox "open the worktree" command, which needs the repo's
    /// remote to resolve the tracking ref + clone URL by host shape (GitHub vs
    /// Bitbucket) rather than assuming a hardcoded ProviderType.
    /// Returns null when the id is stale or unknown (Result.NotFound mapping).
    /// </summary>
    Task<PullRequest?> FindWithRepositoryAsync(Guid pullRequestId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads a tracked pull request by id with its Repository navigation AND the
    /// TicketForest → Ticket chain populated. Used by sync handlers that need to
    /// log/notify which parent ticket a PR belongs to (the activity log's parent
    /// column and the native notification's subtitle on comment-only refreshes).
    /// One round-trip vs. the lazy chain (PR → Repo → TicketForest → Ticket).
    /// Returns null when the id is stale or unknown (Result.NotFound mapping).
    /// </summary>
    Task<PullRequest?> FindWithContextAsync(Guid pullRequestId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Force-loads the PR's comment collection. Used by sync handlers that emit a
    /// per-comment notification and need the comments materialized once snapshot-
    /// replace has run — over HTTP the Comments nav is unloaded, so without this
    /// the handler iterates an empty list and no notification fires.
    /// </summary>
    Task LoadCommentsAsync(PullRequest pullRequest, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads a comment by id with its PullRequest navigation populated. Used by
    /// the reply dispatch to surface the root comment's ExternalId and the parent
    /// PR's ExternalId in the RequestInput payload — the webview needs both to
    /// address the right thread on providers that scope replies by them. Returns
    /// null when the id is stale or unknown.
    /// </summary>
    Task<PullRequestComment?> FindCommentWithPullRequestAsync(Guid pullRequestCommentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only registers the pull request; nothing is written until IUnitOfWork.SaveChangesAsync runs.
    /// </summary>
    void Add(PullRequest pullRequest);
}
