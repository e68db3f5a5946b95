using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Author-only PR inbox retirement (schema v76). The GUI PR service and IPC host both
/// call this after terminal state observation.
/// </summary>
public interface IInboxPrRetirementService
{
    /// <summary>
    /// Author-only retirement. Creates an archive entry (merged or direct-closed) per
    /// matching NotificationItem and retires the link. <paramref name="actor"/> must
    /// <c>ObservedCaution=false</c> and currently-author-matched — anything ambiguous
    /// defers. Returns rows retired (0/1).
    /// </summary>
    Task<int> RetireForMergedOrClosedAsync(
        InboxPrRef pr,
        PullRequestState observedState,
        PrTerminalActor actor,
        DateTimeOffset? mergedAt,
        string? mergeCommitSha,
        CancellationToken cancellationToken = default);
}
