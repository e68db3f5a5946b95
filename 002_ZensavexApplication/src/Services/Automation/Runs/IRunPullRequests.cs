using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Automation.Runs;

// The run-side seam over the pull-request owner. The semantic refusal reasons live in
// PrWriteResult — zero new exception types. Tests substitute a test reader.
public interface IRunPullRequests
{
    /// <summary>
    /// Pull requests are addressed by repository id and the host's external id.
    /// </summary>
    Task<PrDto> GetAsync(Guid repositoryId, string externalId, CancellationToken ct);
    // The checks reported for one head SHA.
    Task<IReadOnlyList<PrCheck>> ChecksAsync(
        Guid repositoryId, string externalId, string headSha, CancellationToken ct);
    /// <summary>
    /// Reviews and comments are read for the pull request as a whole, not per head SHA.
    /// </summary>
    Task<IReadOnlyList<PrReviewDto>> ReviewsAsync(Guid repositoryId, string externalId, CancellationToken ct);
    Task<IReadOnlyList<PrCommentDto>> CommentsAsync(Guid repositoryId, string externalId, CancellationToken ct);
    // create-PR idempotency: match the event's head branch.
    Task<PrDto> FindForBranchAsync(Guid repositoryId, string branch, CancellationToken ct);
    /// <summary>
    /// Refusals arrive as a PrWriteResult reason, not as exceptions.
    /// </summary>
    Task<PrWriteResult> OpenAsync(Guid repositoryId, CreatePrRequest request, CancellationToken ct);
    /// <summary>
    /// Merges with the chosen strategy; deleteSourceBranch drops the branch afterwards.
    /// </summary>
    Task MergeAsync(Guid repositoryId, string externalId, PrMergeStrategy strategy,
        bool deleteSourceBranch, CancellationToken ct);
    // Pushes the worktree's branch to the repository's remote.
    Task PushBranchAsync(Guid repositoryId, string worktreePath, string branch);
    /// <summary>
    /// Null means the count could not be taken, unlike 0, which means nothing to merge.
    /// </summary>
    Task<int?> CommitsAheadAsync(
        Guid repositoryId, string worktreePath, string branch, string targetBranch,
        CancellationToken ct);
}
