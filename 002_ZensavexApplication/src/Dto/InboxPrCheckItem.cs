using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Per-PR CI check summary the InboxWindow surfaces under each PR's
/// review row. Populated from <c>PullRequestStateSidecar.Checks</c>
/// (hydrated on the originating workspace's PullRequestStateMonitor).
/// Sorted worst-state-first by the builder so a failing check is
/// always at the top of the sub-list.
/// </summary>
public sealed record InboxPrCheckItem(
    string Name,
    PrCheckState State,
    string Url,
    string Description,
    DateTime FirstSeenAt,
    bool IsPostMerge);
