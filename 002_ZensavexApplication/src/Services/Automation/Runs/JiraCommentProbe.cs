using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The probe for 'jira.comment.created'.
/// <para>
/// Each ask reads the issue with its comments and keeps the earliest comment not posted by Zensavex that was made after the
/// wait's mark; the expectation then matches by the comment's own creation moment, so the event fires once per comment.
/// </para>
/// </summary>
public sealed class JiraCommentProbe(IIssueTrackerService tracker) : IExpectationProbe
{
    /// <summary>The issue read each ask pays for: with its comments, without its history.</summary>
    private static readonly IssueReadOptions WithComments = new(Comments: true, Changelog: false);

    /// <inheritdoc />
    public bool Handles(string eventId) => string.Equals(eventId, "jira.comment.created", StringComparison.Ordinal);

    /// <inheritdoc />
    public async Task<ProbeResult> ProbeAsync(AutomationRun run, RunExpectation expectation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(expectation);

        // The ticket this wait is about; without one there is nothing to ask yet.
        if (JiraEvents.TicketOf(run, expectation) is not (var connection, var key))
        {
            // Probing never fails for a missing ticket; the expectation simply stays open until a
            // later ask.
            return ProbeResult.NotYet;
        }

        var issue = await tracker.GetIssueAsync(connection, key, WithComments, ct).ConfigureAwait(false);

        // Comments are ordered by their moment, not by their position in the response.
        var since = JiraEvents.CommentsSince(expectation);
        // A comment's moment is its creation time, or its update time when that is missing;
        // comments with neither, those at or before the mark, and Zensavex's own are skipped.
        var comment = issue.Comments.Where(c => (c.Created ?? c.Updated) is { } at && at > since && JiraEvents.IsZensavexComment(c) is false).OrderBy(c => c.Created ?? c.Updated).FirstOrDefault();

        // Only the earliest qualifying comment is reported; later ones remain newer than it for
        // subsequent asks.
        return comment is null
            ? ProbeResult.NotYet
            : new ProbeResult(true, JiraEvents.CommentEvent(connection, issue, comment, "reconcile"), null, []);
    }
}
