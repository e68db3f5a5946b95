namespace Zensavex.Domain.Enums;

/// <summary>
/// What just happened to one of the user's open PRs. Only these two moved a menu-bar session between
/// seen and unseen before; the rest are here so the tray can count them too, and so a webhook delivery
/// (which is proactive, not a hint) has somewhere to go (ADR-0138).
///
/// Carried by the domain beside <see cref="InProgressOperation"/> rather than down in the adapters that
/// produce it — a GitHub-shaped event would stop describing a repo between Zensavex and any other host.
///
/// Numbered in the order the dictionary table gives them: 1 review_requested, 2 changes_requested, 3 approved, 4 commented.
/// </summary>
public enum InboxPrEventKind
{
    /// <summary>
    /// Values 1 to 4 follow the dictionary table's order and must not be renumbered; new kinds
    /// append after the highest value.
    /// </summary>
    ReviewRequested = 1,
    ChangesRequested = 2,
    Approved = 3,
    Commented = 4,

    /// <summary>You were @mentioned (PrMenuContract.md). Watching only - the inbox does NOT surface an <see cref="InboxPrReason.Mentioned"/> PR from these: a comment neither renews a PR's horizon nor resurrects it (ADR-0138). The user acts on it in the PR (or via the deep-link) within the visible-while-open window.</summary>
    Mention = 5,
    /// <summary>
    /// CheckFailed and CheckRecovered come as a pair, so one check can move back out of a failed
    /// state.
    /// </summary>
    CheckFailed = 6,
    CheckRecovered = 7,

    /// <summary>A check RECORD against the PR's merge commit transitioned to a blocking state — the PinnedObjectCiWatcher-shaped event, watching the otherwise unwatched merge head (PrMenuContract.md "PR to merge-commit CI watching"). Pinned to the exact merge commit; the webhook side of this lands separately.</summary>
    PostMergeCheckFailed = 8,
    /// <summary>
    /// Merged and Closed are terminal events, numbered after the check events.
    /// </summary>
    Merged = 9,
    Closed = 10,
}
