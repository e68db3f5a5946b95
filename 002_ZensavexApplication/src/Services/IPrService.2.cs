/*
 * Covers the pull-request lifecycle: syncing PR data for one repository or for all, listing it
 * through a PrFilter, and reading changed files, per-file diffs and checks. It also writes back
 * through create, merge, draft, open/close and review calls. Most calls are keyed by the local
 * pull-request id. The repository-level calls take a repository id instead, and four of them also
 * take an integration account id.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IPrService
{
    Task<PrSyncReport> SyncForRepositoryAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default);
    Task<PrSyncReport> SyncAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PullRequestListItem>> ListAsync(Guid repositoryId, PrFilter filter, CancellationToken cancellationToken = default);
    /// <summary>
    /// Resolves how to check out a PR. Returns <c>null</c> when there is no catalogued PR.
    /// </summary>
    Task<PrCheckoutResult?> CheckoutPrAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrChangedFile>> GetChangedFilesAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the diff for one file path within the PR as text.
    /// </summary>
    Task<string> GetFileDiffAsync(Guid pullRequestId, string filePath, CancellationToken cancellationToken = default);

    Task<PrWriteResult> CreatePrAsync(Guid repositoryId, Guid integrationAccountId, CreatePrRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrCheck>> GetPrChecksAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
    Task<RepositoryVisibility> GetRepositoryVisibilityAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// strategy selects the PrMergeStrategy. deleteSourceBranch asks for the PR's source branch to
    /// be removed as part of the merge.
    /// </summary>
    Task MergePrAsync(Guid pullRequestId, PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken cancellationToken = default);
    /// <summary>
    /// isDraft picks the target state: true marks the PR as a draft, false marks it ready.
    /// </summary>
    Task SetPrDraftAsync(Guid pullRequestId, bool isDraft, CancellationToken cancellationToken = default);
    /// <summary>
    /// open picks the target state: true for open, false for closed.
    /// </summary>
    Task SetPrStateAsync(Guid pullRequestId, bool open, CancellationToken cancellationToken = default);
    Task SubmitReviewAsync(Guid pullRequestId, ReviewSubmission review, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes the PR for <paramref name="branchName"/>, including one that was
    /// already merged or closed.
    /// </summary>
    Task<PrRefreshOutcome> RefreshPrForBranchAsync(Guid repositoryId, Guid integrationAccountId, string branchName, CancellationToken cancellationToken = default);
}
