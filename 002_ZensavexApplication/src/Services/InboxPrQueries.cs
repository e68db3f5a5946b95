using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>
/// The inbox panes' row filters over stored pull requests (Inbox, Snoozed, Archive, recently ended),
/// shared by the listing calls so each pane reads the same rule.
/// </summary>
internal static class InboxPrQueries
{
    /// <summary>Live rows the user has neither dismissed nor snoozed past <paramref name="nowUtc"/>.</summary>
    public static IQueryable<InboxPullRequest> Actionable(IQueryable<InboxPullRequest> rows, DateTime nowUtc) =>
        rows.Where(p => p.RetiredAt == null && p.DismissedAt == null && (p.SnoozedUntil == null || p.SnoozedUntil <= nowUtc));

    /// <summary>Live, undismissed rows snoozed until after <paramref name="nowUtc"/>.</summary>
    public static IQueryable<InboxPullRequest> Snoozed(IQueryable<InboxPullRequest> rows, DateTime nowUtc) =>
        rows.Where(p => p.RetiredAt == null && p.DismissedAt == null && p.SnoozedUntil != null && p.SnoozedUntil > nowUtc);

    /// <summary>Finished (retired) and dismissed rows.</summary>
    public static IQueryable<InboxPullRequest> Archived(IQueryable<InboxPullRequest> rows) =>
        rows.Where(p => p.RetiredAt != null || p.DismissedAt != null);

    /// <summary>Rows whose ending (merge or close) was observed at or after <paramref name="sinceUtc"/>.</summary>
    public static IQueryable<InboxPullRequest> EndedSince(IQueryable<InboxPullRequest> rows, DateTime sinceUtc) =>
        rows.Where(p => p.TerminalObservedAt != null && p.TerminalObservedAt >= sinceUtc);
}
