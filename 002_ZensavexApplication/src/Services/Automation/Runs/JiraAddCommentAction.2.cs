using System.Collections.Immutable;
using Zensavex.Domain.Dto;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>Post a comment on a Jira issue — the Jira face of the ticket comment. The step's marker
/// is passed to <see cref="IIssueTrackerService.AddCommentAsync"/> so a retried step can find its own comment.</summary>
public sealed class JiraAddCommentAction : IRunAction
{
    private readonly IIssueTrackerService tracker;

    public const string Id = "jira.addComment";

    public JiraAddCommentAction(IIssueTrackerService tracker)
    {
        this.tracker = tracker;
        Info = new RunActionInfo(Id, "Jira: Comment", ["issue", "body"], RequiresMarker: true);
    }

    public string Uses => Id;
    public RunActionInfo Info { get; }

    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        // The issue is resolved before the body so a run with neither fails on the missing issue
        // first.
        string issue = IssueOf(request);
        // Accepts "body", "text" or "comment" as the argument name; an absent value stops the step
        // rather than posting an empty comment.
        string body = ActionArgs.Text(request.With, ["body", "text", "comment"])
                      ?? throw new ArgumentException("“jira.addComment” has nothing to write: set with.body.");
        IssueCommentRef comment =
            await tracker.AddCommentAsync(ConnectionOf(request), issue, body, request.Marker, ct).ConfigureAwait(false);
        return Output(issue, comment.Id, comment.Url, comment.Created);
    }

    /// <summary>Owning-comment probe: the issue's newest comment carrying this (run, step) invisible
    /// marker; if a prior attempt posted and failed to read back, reuse it.</summary>
    public async Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct)
    {
        // Without a marker no comment can be matched, so the probe reports nothing and the step
        // posts as usual.
        if (string.IsNullOrEmpty(request.Marker))
            return null;
        string issue = IssueOf(request);
        IssueDetail detail = await tracker.GetIssueAsync(ConnectionOf(request), issue,
            new IssueReadOptions(IncludeComments: true, IncludeRelated: false), ct).ConfigureAwait(false);
        // `Comments` is oldest-first, so the last match is the newest.
        IssueComment? ours = detail.Comments.LastOrDefault(c =>
            IssueCommentMarker.IsIn(c.Body, request.Marker));
        // The URL is rebuilt from the issue URL and comment id, so a reused comment reports the
        // same output fields as a freshly posted one.
        return ours is null ? null : Output(issue, ours.Id, $"{detail.Url}?focusedCommentId={ours.Id}#comment-{ours.Id}", ours.Created);
    }

    /// <summary>
    /// An explicit issue argument wins over the run's ticket; with neither, the step cannot run and
    /// throws.
    /// </summary>
    internal static string IssueOf(ActionRequest request) =>
        ActionArgs.Text(request.With, ["issue", "key", "issueKey"])
        ?? ActionArgs.SubjectKey(request.Run, "jira")
        ?? throw new ArgumentException($"“{request.Uses}” has no issue: set with.issue, or start the run from a ticket.");

    /// <summary>Connection override, else the subject's connection.</summary>
    internal static string? ConnectionOf(ActionRequest request) =>
        string.IsNullOrWhiteSpace(request.Connection)
            ? request.Run.Subject?.Connection
            : request.Connection;

    /// <summary>
    /// Shared by execute and probe so callers see identical keys whether the comment was posted or
    /// found.
    /// </summary>
    private static RunValue Output(string issue, string commentId, string url, DateTimeOffset? created) =>
        RunValue.Map(
            ("issue", RunValue.Of(issue)),
            ("commentId", RunValue.Of(commentId)),
            ("url", RunValue.Of(url)),
            ("createdAt", ActionArgs.Time(created)));
}
