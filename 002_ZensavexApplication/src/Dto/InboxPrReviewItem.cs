using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Per-reviewer review entry the Inbox window
/// surfaces under each PR's CI-checks row. Populated from
/// <c>PullRequestStateSidecar.Reviews</c> (hydrated on the originating
/// workspace's PullRequestStateMonitor).
/// </summary>
public sealed record InboxPrReviewItem(
    string AuthorLogin,
    PrReviewVerdict Verdict,
    DateTime SubmittedAt);
