using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// What an issue tracker must do beside <see cref="IProvider"/> to take part in automation: read a ticket together with the inlined images it needs to act, move it through its workflow, write a comment back, and search the caller's own queue inside the action itself. Semantics are in api/STRATEGY.md § 19; REQUIREMENTS.md § 8a.
///
/// Tracker-specific because every method carries a ticket language and its assignment/workflow model; a review host has none of these and stays out of it. <see cref="SearchAsync"/> is tracker-shaped for the same reason - there is no equivalent over pull-request or repository search.
/// </summary>
public interface IIssueTrackerAutomation
{
    /// <summary>
    /// Lets a caller select the automation that matches a provider.
    /// </summary>
    ProviderKind Kind { get; }

    /// <summary>Reads one ticket. By identifier rather than by scope, so it works before the user has linked their personal host (REQUIREMENTS.md § 8a-7). Throws <see cref="IssueNotFoundException"/> when the ticket or its project is invisible to the caller.</summary>
    Task<IssueDetail?> GetIssueAsync(string token, string? baseUrl, string key, IssueReadOptions options, CancellationToken cancellationToken = default);

    /// <summary>The loop's own reads (§ 19-0 of STRATEGY.md): re-read a ticket's current status at each pass; reachable statuses only, read by the step's <c>continue</c> patch.</summary>
    Task<IReadOnlyList<IssueTransition>> GetTransitionsAsync(string token, string? baseUrl, string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Read-only (ADR-0105): the status/type shape moves are drawn from.
    /// GitHub returns no per-type data (its single type always applies); the
    /// frontend treats an empty list as "add a Jira Cloud link".
    /// </summary>
    Task<IReadOnlyList<ProjectIssueTypeStatuses>> GetProjectStatusesAsync(string token, string? baseUrl, string projectKey, CancellationToken cancellationToken = default);

    /// <summary>JQL (or the tracker's own equivalent) with an explicit result cap; ordering belongs to the queue, not here. Returned detail has no revision or extension bodies, keeping live and retained refresh queue reads bounded; the queue's own item provenance keeps those content addresses.</summary>
    Task<IssueSearchResult> SearchAsync(string token, string? baseUrl, string jql, int maxResults, IssueReadOptions options, CancellationToken cancellationToken = default);

    /// <summary>One marked comment. The provider proves it by reading it back (§ 19-8).</summary>
    Task<IssueCommentRef> AddCommentAsync(string token, string? baseUrl, string key, string body, string marker, CancellationToken cancellationToken = default);

    /// <summary>By the id (<see cref="IssueTransition.TransitionId"/>), never by the status name.</summary>
    Task TransitionAsync(string token, string? baseUrl, string key, string transitionId, CancellationToken cancellationToken = default);
}
