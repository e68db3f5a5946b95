using Zensavex.Application.Dto.Automation;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Integrations;

// The tooling over a connected issue tracker — connected, shared across workflows — for the agent,
// the node inspector, and other callers. `connection` names the connected instance. Reads degrade to
// a typed failure (by its status) rather than throwing.
public interface IIssueTrackerService
{
    // The connection's kind, base URL, and email, without contacting the server.
    Task<TrackerConnection> ResolveAsync(string connection, CancellationToken ct);

    /// <summary>
    /// Reads report failure through their result status rather than throwing, so callers check the
    /// status.
    /// </summary>
    Task<IssueDetail> GetIssueAsync(string connection, string key, IssueReadOptions options, CancellationToken ct);
    /// <summary>
    /// Transitions are per issue; the id passed to TransitionAsync must come from this list for the
    /// same key.
    /// </summary>
    Task<IReadOnlyList<IssueTransition>> GetTransitionsAsync(string connection, string key, CancellationToken ct);

    // The workflow statuses the project's issue types may have. Fetched separately from the issue, so
    // a project the caller can see but whose statuses they cannot read still returns the issue alone.
    Task<IReadOnlyList<ProjectIssueTypeStatuses>> GetProjectStatusesAsync(string connection, string projectKey, CancellationToken ct);
    /// <summary>
    /// maxResults bounds one page of the JQL search.
    /// </summary>
    Task<IssueSearchResult> SearchAsync(string connection, string jql, int maxResults, IssueReadOptions options, CancellationToken ct);
    /// <summary>
    /// The marker travels with the body so a later read can find this comment again.
    /// </summary>
    Task<IssueCommentRef> AddCommentAsync(string connection, string key, string body, string marker, CancellationToken ct);
    /// <summary>
    /// Applies a transition id from GetTransitionsAsync to the issue.
    /// </summary>
    Task TransitionAsync(string connection, string key, string transitionId, CancellationToken ct);

    // What a project accepts before anyone creates an issue there: its issue types, and whether the
    // classic Task type is among them.
    Task<TrackerProjectProbe> ProbeProjectAsync(Guid accountId, string projectKey, string sampleIssueKey, CancellationToken ct);
}
