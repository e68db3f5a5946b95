using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services;

/// <summary>
/// Announces freshly detected PR activity once (<c>docs/specifications/25-inbox-pr-notifications.md</c>
/// §5): the unnotified events on a PR produce ONE event-log line and ONE desktop notification per flush,
/// titled after the highest-ranked event kind and describing every kind in the batch.
/// </summary>
/// <remarks>
/// Comment announcements use quiet-period batching (§5.2, Q5): comment events are held back while their PR
/// received a new one within the last 5 minutes; the held-back group announces on the first flush after the
/// quiet window elapses. A long reply thread therefore yields one notification, not N pops. Comment events
/// point at their <see cref="InboxPullRequestComment"/> through <c>DetailExternalId</c>.
/// </remarks>
public sealed class InboxPrEventAnnouncer
{
    /// <summary>Quiet-period window for comment announcements (spec §5.2).</summary>
    internal static readonly TimeSpan DefaultQuietPeriod = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _quietPeriod;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEventLogService _eventLog;
    private readonly ISettingsService _settings;
    private readonly ILogger<InboxPrEventAnnouncer> _logger;
    private readonly IDesktopNotifier? _desktopNotifier;
    private readonly TimeProvider _time;

    public InboxPrEventAnnouncer(
        IUnitOfWork unitOfWork,
        IEventLogService eventLog,
        ISettingsService settings,
        ILogger<InboxPrEventAnnouncer> logger,
        IDesktopNotifier? desktopNotifier = null,
        TimeProvider? timeProvider = null,
        TimeSpan? quietPeriod = null)
    {
        _unitOfWork = unitOfWork;
        _eventLog = eventLog;
        _settings = settings;
        _logger = logger;
        _desktopNotifier = desktopNotifier;
        _time = timeProvider ?? TimeProvider.System;
        _quietPeriod = quietPeriod ?? DefaultQuietPeriod;
    }

    /// <summary>Exposes the quiet period for tests (internal, reached via InternalsVisibleTo).</summary>
    internal TimeSpan QuietPeriod => _quietPeriod;

    /// <summary>
    /// Announces the unnotified, non-held-back events on <paramref name="pr"/> as one group. Pending changes
    /// are saved before surfacing; the events are stamped notified afterwards and saved again. Returns the
    /// number of events newly marked notified. Idempotent — no unnotified qualifying event, no announcement,
    /// no save.
    /// </summary>
    public async Task<int> FlushAsync(InboxPullRequest pr, CancellationToken cancellationToken)
    {
        // Only events never stamped notified qualify, so a repeat flush finds nothing and returns
        // 0 without saving.
        var pending = pr.Events.Where(e => e.NotifiedAt == null).ToList();
        if (pending.Count == 0)
        {
            return 0;
        }

        var now = _time.GetUtcNow().UtcDateTime;

        // Q5 quiet period: hold comment events back while the PR is still receiving new comment activity.
        var comments = pending.Where(e => IsCommentKind(e.Kind)).ToList();
        // The newest comment's time decides the wait. Each comment counts from the earlier of
        // OccurredAt and FirstSeenAt, so a comment seen late does not extend the wait. Example:
        // newest comment at 10:00, flush at 10:04 holds comments back; a flush at 10:05 releases
        // them.
        var commentsQuiet = comments.Count == 0
            || now - comments.Max(e => Earliest(e.OccurredAt, e.FirstSeenAt)) >= _quietPeriod;
        // Non-comment events announce right away even while comments are held. The held comments
        // stay unnotified and go out with a later flush.
        var batch = commentsQuiet ? pending : pending.Where(e => !IsCommentKind(e.Kind)).ToList();
        // This is reached when every pending event is a comment that is still inside the quiet
        // window.
        if (batch.Count == 0)
        {
            return 0;
        }

        // Pending changes are saved before anything is surfaced, so a failing save stops the flush
        // before a log line or toast appears.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var describe = Describe(pr, batch);
        // The batch is non-empty here, so TopEventKind is expected to yield a value for it.
        var top = InboxPullRequest.TopEventKind(batch.Select(e => e.Kind))!.Value;
        // Authored PRs read "your PR" in the log line; any other reason reads just "PR".
        var desktopPrefix = pr.Reason == InboxPrReason.Mine ? "your PR" : "PR";

        _eventLog.Append(new EventLogEntry(
            DateTimeOffset.UtcNow,
            "Information",
            $"[PR] {describe} on {desktopPrefix} {pr.RepositoryName} #{pr.ExternalId} — {pr.ExternalUrl}",
            null,
            "inbox.newItem"));

        await ShowDesktopNotificationAsync(
            ToastTitle(top, batch),
            $"{pr.RepositoryName} #{pr.ExternalId}: {describe}",
            new NotificationTarget.Inbox(InboxItemKind.PullRequest, pr.Id),
            cancellationToken);

        // The stamp is taken after the toast, and each event is stamped once, so a later flush
        // skips it.
        var notifiedAt = _time.GetUtcNow().UtcDateTime;
        foreach (var e in batch)
        {
            e.MarkNotified(notifiedAt);
        }

        // If this save fails, the events stay unnotified in storage and the next flush announces
        // them again.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return batch.Count;
    }

    /// <summary>
    /// Announces a whole poll's review-request pull requests (spec §5.1). A burst collapses into ONE
    /// announcement — a single PR gets the usual PR one (so the toast can act on it), several share one
    /// "N new review requests" line. Quiet-period batching does not apply. Returns the number of pull
    /// requests announced.
    /// </summary>
    public async Task<int> FlushReviewRequestedBatchAsync(
        IReadOnlyList<InboxPullRequest> rows, CancellationToken cancellationToken)
    {
        // Only unnotified ReviewRequested events count. A PR whose request was already announced
        // drops out, so re-passing the same rows announces nothing.
        var due = rows
            .Select(pr => (pr, events: pr.Events.Where(e => e.Kind == InboxPrEventKind.ReviewRequested && e.NotifiedAt == null).ToList()))
            .Where(x => x.events.Count > 0)
            .ToList();
        if (due.Count == 0)
        {
            return 0;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Every PR gets its own log line even when the toast collapses them all into one.
        foreach (var (pr, _) in due)
        {
            _eventLog.Append(new EventLogEntry(
                DateTimeOffset.UtcNow,
                "Information",
                $"[Review requested] {pr.RepositoryName} #{pr.ExternalId}: {pr.Title} — {pr.ExternalUrl}",
                null,
                "inbox.newItem"));
        }

        var announced = due.Select(x => x.pr).ToList();
        // Example: 5 PRs give "5 new review requests" with the body "a #1, b #2, c #3, …", since
        // only the first three are listed.
        var toastTitle = announced.Count == 1 ? "Review requested" : $"{announced.Count} new review requests";
        var toastBody = announced.Count == 1
            ? $"{announced[0].RepositoryName} #{announced[0].ExternalId}: {announced[0].Title}"
            : string.Join(", ", announced.Take(3).Select(p => p.RepositoryName + " #" + p.ExternalId))
              + (announced.Count > 3 ? ", …" : string.Empty);

        // A single PR targets that PR so the toast can open it. Several PRs target the inbox with
        // a null id.
        await ShowDesktopNotificationAsync(
            toastTitle, toastBody,
            new NotificationTarget.Inbox(
                InboxItemKind.PullRequest, announced.Count == 1 ? announced[0].Id : null),
            cancellationToken);

        var notifiedAt = _time.GetUtcNow().UtcDateTime;
        foreach (var (_, events) in due)
        {
            foreach (var e in events)
            {
                e.MarkNotified(notifiedAt);
            }
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return announced.Count;
    }

    // -- Message building (exposed for tests via InternalsVisibleTo) -----------------------------

    /// <summary>
    /// Builds the shared human-readable description of a newly detected event group (§5.1 item 2): one
    /// clause per distinct kind in the group, ranked most-actionable first, joined with ", ". Exposed for
    /// tests.
    /// </summary>
    internal static string Describe(InboxPullRequest pr, IReadOnlyList<InboxPullRequestEvent> batch)
    {
        var clauses = new List<string>();
        var remaining = batch.Select(e => e.Kind).Distinct().ToList();
        // Kinds are taken in ranked order, most actionable first, until TopEventKind yields none.
        // Example: Approved plus two Comments gives "Approved by X, 2 comments left by Y".
        while (InboxPullRequest.TopEventKind(remaining) is { } kind)
        {
            // The kind is removed so the loop always advances and ends once every distinct kind
            // has one clause.
            remaining.Remove(kind);
            var ofKind = batch.Where(e => e.Kind == kind).ToList();
            clauses.Add(kind switch
            {
                InboxPrEventKind.ChangesRequested => InboxPrPhrases.ChangesRequestedBy(Actors(ofKind)),
                InboxPrEventKind.Approved => InboxPrPhrases.ApprovedBy(Actors(ofKind)),
                InboxPrEventKind.Mention => InboxPrPhrases.MentionedYou(InboxPrPhrases.Join(Actors(ofKind))),
                InboxPrEventKind.Commented => CommentPhrase(pr, ofKind),
                InboxPrEventKind.CheckFailed => InboxPrPhrases.CheckFailed(CheckNames(ofKind)),
                InboxPrEventKind.PostMergeCheckFailed => InboxPrPhrases.CheckFailed(CheckNames(ofKind)) + " after merge",
                InboxPrEventKind.CheckRecovered => InboxPrPhrases.CheckRecovered(CheckNames(ofKind)),
                InboxPrEventKind.Merged => InboxPrPhrases.MergedBy(InboxPrPhrases.Join(Actors(ofKind))),
                InboxPrEventKind.Closed => InboxPrPhrases.ClosedBy(InboxPrPhrases.Join(Actors(ofKind))),
                InboxPrEventKind.ReviewRequested => InboxPrPhrases.ReviewRequestedBy(InboxPrPhrases.Join(Actors(ofKind))),
                _ => kind.ToString(),
            });
        }

        return string.Join(", ", clauses);
    }

    /// <summary>
    /// Comment-group phrasing (§5.1 item 2): a solo reply to MY comment reads "Alice replied to you"; any
    /// other comment mix reads "N comments left by …".
    /// </summary>
    private static string CommentPhrase(InboxPullRequest pr, IReadOnlyList<InboxPullRequestEvent> events)
    {
        var actors = Actors(events);
        // The "replied to you" wording needs exactly one actor and every comment in the group to
        // be a reply to the user. Anything else falls back to the count wording.
        if (actors.Count == 1 && events.All(e => IsReplyToMe(pr, e)))
        {
            return InboxPrPhrases.RepliedToYou(actors[0]);
        }

        return InboxPrPhrases.CommentsLeftBy(events.Count, actors);
    }

    /// <summary>True when the comment behind <paramref name="e"/> is a reply to one of the current user's
    /// comments. Exposed for tests.</summary>
    internal static bool IsReplyToMe(InboxPullRequest pr, InboxPullRequestEvent e)
    {
        // A comment event with no DetailExternalId cannot be traced to its comment, so it is never
        // treated as a reply.
        if (e.DetailExternalId == null)
        {
            return false;
        }

        // The comment may be missing from pr.Comments; in that case this returns false.
        var comment = pr.Comments.FirstOrDefault(c => c.ExternalId == e.DetailExternalId);
        return comment != null && InboxPullRequest.IsReplyToMe(comment, pr.Comments);
    }

    /// <summary>
    /// Desktop toast title for a batch (§5.4) — names the top kind so the user sees the gist (spec §8).
    /// </summary>
    private static string ToastTitle(InboxPrEventKind topKind, IReadOnlyList<InboxPullRequestEvent> batch) => topKind switch
    {
        InboxPrEventKind.ChangesRequested => "Changes requested on your PR",
        InboxPrEventKind.Mention => "You were mentioned",
        InboxPrEventKind.Merged => InboxPrPhrases.MergedBy(InboxPrPhrases.Join(Actors(batch.Where(e => e.Kind == topKind).ToList()))),
        InboxPrEventKind.Closed => InboxPrPhrases.ClosedBy(InboxPrPhrases.Join(Actors(batch.Where(e => e.Kind == topKind).ToList()))),
        InboxPrEventKind.ReviewRequested => "Review requested",
        InboxPrEventKind.Approved => "Your PR was approved",
        InboxPrEventKind.CheckFailed => "CI failed on your PR",
        InboxPrEventKind.PostMergeCheckFailed => "Post-merge CI failed",
        InboxPrEventKind.CheckRecovered => "CI recovered on your PR",
        InboxPrEventKind.Commented => "New comments on your PR",
        _ => "New activity on your PR",
    };

    private async Task ShowDesktopNotificationAsync(
        string title, string body, NotificationTarget target, CancellationToken cancellationToken)
    {
        // With no notifier registered, the announcement goes only to the event log.
        if (_desktopNotifier == null)
        {
            return;
        }

        // A failing settings read or toast is logged and swallowed, so the caller still stamps and
        // saves the events. A failed toast is not retried.
        try
        {
            // When the setting is absent, desktop notifications are on.
            if (await _settings.GetBoolAsync("notifications.inboxDesktopOn", defaultValue: true, cancellationToken))
            {
                _desktopNotifier.Show(title, body, target);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Desktop notification for new inbox items failed");
        }
    }

    /// <summary>
    /// Mentions count as comments for the quiet period, so they are held back along with plain
    /// comments.
    /// </summary>
    private static bool IsCommentKind(InboxPrEventKind kind) =>
        kind is InboxPrEventKind.Mention or InboxPrEventKind.Commented;

    /// <summary>
    /// On equal times this returns the second argument, which makes no difference to the result.
    /// </summary>
    private static DateTime Earliest(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>
    /// Distinct actors of an event group, newest first (§5.1): one entry per actor id, showing the login of
    /// that actor's most recent event and falling back to the actor id when no login is recorded.
    /// </summary>
    private static List<string> Actors(IReadOnlyList<InboxPullRequestEvent> events) =>
        events.OrderByDescending(e => e.OccurredAt)
            .GroupBy(e => e.ActorExternalId, StringComparer.Ordinal)
            .Select(g => { var first = g.First(); return string.IsNullOrWhiteSpace(first.ActorLogin) ? g.Key : first.ActorLogin; })
            .Where(name => name.Length > 0)
            .ToList();

    /// <summary>
    /// Distinct check names of a check event group, newest observation first (§5.1 item 2: the batch names
    /// what failed). Events without a summary contribute no name.
    /// </summary>
    private static List<string> CheckNames(IReadOnlyList<InboxPullRequestEvent> events) =>
        events.OrderByDescending(e => e.FirstSeenAt)
            .Select(e => e.Summary ?? string.Empty)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
