using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// <c>jira.addComment</c> - writes a comment onto the triggering issue. The
/// stock remediation: when an agent finished (<c>agent.fleetTick</c>,
/// <c>agent.waitForDone</c>) report how it went on the ticket -
/// <c>{ uses: jira.addComment, continueOnError: true, with: { body: ... } }</c>.
/// </summary>
/// <remarks>
/// Posting a comment is a write the next run might make again, and anything
/// that spots an event in the tracker's feed - zensavex's interactive pages, or a
/// workflow repeated over a window - would then post a second copy of the same
/// note. So the step names a <see cref="ActionRequest.Marker"/> (the run's own
/// id, set by the engine): it ends the text as an invisible footer, and because
/// <see cref="ProbeAsync"/> is implemented, a repeat finds that note and skips
/// the write.
/// </remarks>
public sealed class JiraAddCommentAction : IRunAction {
    /// <summary>The catalogue reference for <c>jira.addComment</c>.</summary>
    public const string Id = "jira.addComment";

    private readonly IIssueTrackerService _tracker;

    /// <summary>Brings in the <see cref="IIssueTrackerService"/> to write through.</summary>
    public JiraAddCommentAction(IIssueTrackerService tracker) {
        _tracker = tracker;
        Info = new RunActionInfo(Id, "Jira: Comment",
            Parameters: ImmutableArray.Create("issue", "body"), Writes: true);
    }

    /// <inheritdoc/>
    public string Uses => Id;

    /// <inheritdoc/>
    public RunActionInfo Info { get; }

    /// <inheritdoc/>
    public async Task<RunValue?> ExecuteAsync(ActionRequest request, CancellationToken ct) {
        // The issue is resolved first, so a run with no issue fails on that before the body is
        // checked.
        var issue = IssueOf(request);
        // "body", "text" and "comment" are accepted as aliases. When none is given the step throws
        // before any call to the tracker.
        var body = ActionArgs.Text(request.With, "body", "text", "comment")
            ?? throw new ArgumentException("“jira.addComment” has nothing to write: set with.body.");

        // Passing the marker makes the footer part of the written text, which is what ProbeAsync
        // later matches.
        var comment = await _tracker.AddCommentAsync(ConnectionOf(request), issue, body, request.Marker, ct)
            .ConfigureAwait(false);
        return Output(issue, comment.Id, comment.Url, comment.Created);
    }

    /// <inheritdoc/>
    /// <summary>
    /// Finds a comment another delivery of this run left on the issue - its
    /// body ends with the run's footer - instead of writing a second one.
    /// </summary>
    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct) {
        // Without a marker there is no footer to match, so null reports no earlier note and the
        // step goes on to write.
        if (string.IsNullOrEmpty(request.Marker)) return null;

        var issue = IssueOf(request);
        var detail = await _tracker.GetIssueAsync(ConnectionOf(request), issue,
                new IssueReadOptions(Comments: true, Changelog: false), ct)
            .ConfigureAwait(false);

        // If several comments carry this run's footer, the latest one is taken.
        var done = detail.Comments.LastOrDefault(c => IssueCommentMarker.IsIn(c.Body, request.Marker));
        return done is null
            ? null
            : Output(issue, done.Id, $"{detail.Url}?focusedCommentId={done.Id}#comment-{done.Id}", done.Created);
    }

    /// <summary>
    /// The issue the run is about: <c>with.issue</c> (or <c>issueKey</c>),
    /// falling back on the runbook's <c>subject</c> - so a run that opened the
    /// ticket can report back without repeating its key.
    /// </summary>
    internal static string IssueOf(ActionRequest request) =>
        ActionArgs.Text(request.With, "issue", "key", "issueKey")
        ?? ActionArgs.SubjectKey(request.Run, "jira")
        ?? throw new ArgumentException(
            $"“{request.Uses}” has no issue: set with.issue, or start the run from a ticket.");

    /// <summary>
    /// The configured connection to write through: the step's own
    /// <see cref="ActionRequest.Connection"/> (a workflow's
    /// <c>jira.connection</c>), falling back on one the triggering ticket
    /// named - so a runbook woken for a <c>jira</c> ticket reports back
    /// through the instance that found it.
    /// </summary>
    internal static string? ConnectionOf(ActionRequest request) =>
        string.IsNullOrWhiteSpace(request.Connection)
            ? request.Run.Subject?.Connection
            : request.Connection;

    /// <summary>
    /// Both ExecuteAsync and ProbeAsync return these same keys, so later steps read one shape
    /// whether the comment was written or found.
    /// </summary>
    private static RunValue Output(string issue, string commentId, string url, DateTimeOffset? created) =>
        RunValue.Map([
            ("issue", RunValue.Of(issue)),
            ("commentId", RunValue.Of(commentId)),
            ("url", RunValue.Of(url)),
            ("createdAt", ActionArgs.Time(created))]);
}
