using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

public interface IPrService
{
    /// <summary>
    /// Needs an explicit account, unlike SyncAllAsync, which binds accounts to hosts itself.
    /// </summary>
    Task<PrSyncReport> SyncForRepositoryAsync(Guid repositoryId, Guid integrationAccountId, CancellationToken cancellationToken = default);
    // Fans out across every (account × repository) pair via the host-aware account
    // bind, so repositories on hosts the user has no account for silently no-op
    // rather than failing against the wrong host.
    Task<PrSyncReport> SyncAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Refreshes the PR of one branch only, keyed by repository, account and branch name.
    /// </summary>
    Task<PrRefreshOutcome> RefreshPrForBranchAsync(Guid repositoryId, Guid integrationAccountId, string branchName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads local rows narrowed by filter; it makes no provider call.
    /// </summary>
    Task<IReadOnlyList<PullRequestListItem>> ListAsync(Guid repositoryId, PrFilter filter, CancellationToken cancellationToken = default);

    // Probes a provider repo for visibility/permission; called on add-repository
    // and on explicit refresh. Unknown / unreadable is reported as Private to
    // be the conservative default.
    Task<RepositoryVisibility> GetRepositoryVisibilityAsync(
        Guid repositoryId, Guid integrationAccountId,
        CancellationToken cancellationToken = default);

    // Host-agnostic write path: resolves the repo + account to build the right
    // IHostingProvider, then dispatches. method is one of "merge" / "close" /
    // "reopen" / "submit_review" / "convert_to_draft" / "mark_ready".
    Task MergePrAsync(Guid pullRequestId, PrMergeStrategy strategy, bool deleteSourceBranch, CancellationToken cancellationToken = default);
    /// <summary>
    /// true maps to convert_to_draft and false to mark_ready.
    /// </summary>
    Task SetPrDraftAsync(Guid pullRequestId, bool isDraft, CancellationToken cancellationToken = default);
    /// <summary>
    /// true reopens and false closes the PR.
    /// </summary>
    Task SetPrStateAsync(Guid pullRequestId, bool open, CancellationToken cancellationToken = default);
    /// <summary>
    /// Dispatches submit_review through the provider resolved for the PR's repository and account.
    /// </summary>
    Task SubmitReviewAsync(Guid pullRequestId, ReviewSubmission review, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks out the PR head locally. The result describes where it landed.
    /// </summary>
    Task<PrCheckoutResult> CheckoutPrAsync(Guid pullRequestId, CancellationToken cancellationToken = default);

    // Lazily fetches and caches the head/base SHA diff for a PR via the Go
    // sidecar's local git plumbing. vm.pr.files.list is intentionally not used.
    Task<IReadOnlyList<PrChangedFile>> GetChangedFilesAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
    /// <summary>
    /// filePath is one of the paths listed by GetChangedFilesAsync for the same PR.
    /// </summary>
    Task<string> GetFileDiffAsync(Guid pullRequestId, string filePath, CancellationToken cancellationToken = default);

    // Opens a PR from a worktree's current branch. Validates session, repo
    // exists, account is mapped to this repo's host; gathers space description
    // + branch labels + final commit message and forwards them to the host
    // provider (where they're formatted into the markdown body, see §5.6.1).
    // Auto-attaches the new PR to the worktree and back-fills the repo's
    // remembered (base × head) pair.
    Task<PrWriteResult> CreatePrAsync(Guid repositoryId, Guid integrationAccountId, CreatePrRequest request, CancellationToken cancellationToken = default);

    // GitLab-only "Pipeline" tab — structured stage rows + a log-persisting
    // trace endpoint, vs. the universal `GetPrCommitStatusesAsync` "Checks"
    // tab. The returned checks carry assigned ids for the trace endpoint.
    Task<IReadOnlyList<PrCheck>> GetPrChecksAsync(Guid pullRequestId, CancellationToken cancellationToken = default);
}
