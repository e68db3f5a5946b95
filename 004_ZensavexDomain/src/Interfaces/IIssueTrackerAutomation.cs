using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Provider-neutral seam for the tasks integration.
///
/// Later stories own one implementation per <see cref="Kind"/>; until then
/// repository registration registers no implementations, so these methods are
/// unreachable on purpose — the gear endpoints are refused at the outer
/// <c>IssueTrackerAutomationClient</c> facade with no authenticated secret read
/// and no provider call, never reaching an adapter that does not exist yet.
///
/// Implementations receive the secret as an explicit argument, mirroring
/// <see cref="IPullRequestClient"/>: the shared host and the account table own
/// secret lookup, and this interface never opens a credential store.
///
/// Tracker secrets remain whatever those credential family tables already
/// hold; nothing in this seam names or resolves secret kinds.
///
/// Jira's ADF rendering, Linear/YouTrack placeholder-image cache population,
/// and anything that scrapes desktop session cookies are deliberately not on
/// this interface: the first lives in Zensavex.Infrastructure's markdown
/// extraction and the second in its issue-image store, both wired elsewhere.
/// </summary>
public interface IIssueTrackerAutomation
{
    /// <summary>
    /// One implementation per provider kind, and callers pick the adapter by this value.
    /// </summary>
    ProviderKind Kind { get; }

    /// <summary>
    /// The token and base URL are passed on every call, so an adapter never reads the credential
    /// store. A null options value means the defaults.
    /// </summary>
    Task<IssueDetail> GetIssueAsync(
        string token,
        string baseUrl,
        string key,
        IssueReadOptions? options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the transitions offered now. TransitionAsync checks the chosen id against this current
    /// set again.
    /// </summary>
    Task<IReadOnlyList<IssueTransition>> GetTransitionsAsync(
        string token,
        string baseUrl,
        string key,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Statuses come per issue type within the given project key.
    /// </summary>
    Task<IReadOnlyList<ProjectIssueTypeStatuses>> GetProjectStatusesAsync(
        string token,
        string baseUrl,
        string projectKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// maxResults caps the search. The query string is passed through as given.
    /// </summary>
    Task<IssueSearchResult> SearchAsync(
        string token,
        string baseUrl,
        string jql,
        int maxResults,
        IssueReadOptions? options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// marker goes with the body, so the comment Zensavex posted can be recognised later.
    /// </summary>
    Task<IssueCommentRef> AddCommentAsync(
        string token,
        string baseUrl,
        string key,
        string body,
        string marker,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a transition only while it is still available exactly as the
    /// picker listed it. A transition the server no longer offers is refused:
    /// applying a stale id through the tracker's own API would move the
    /// status wherever that id happens to land today.
    /// </summary>
    Task TransitionAsync(
        string token,
        string baseUrl,
        string key,
        string transitionId,
        CancellationToken cancellationToken = default);
}
