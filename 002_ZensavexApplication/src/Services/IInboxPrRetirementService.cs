using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

// Retires the inbox rows of a terminal PR — an observed transition releasing
// every PR_POST approval hold, and the PR-side stacked-dependency release.
// Extracted from InboxPrService so the merge/close retirement and the
// approval-hold release share one home.
public interface IInboxPrRetirementService
{
    /// <summary>
    /// mergedAt and mergeCommitSha are nullable because observedState also covers a PR closed
    /// without merging.
    /// </summary>
    Task<int> RetireForMergedOrClosedAsync(
        InboxPrRef pr,
        PullRequestState observedState,
        PrTerminalActor actor,
        DateTimeOffset? mergedAt,
        string? mergeCommitSha,
        CancellationToken cancellationToken = default);
}
