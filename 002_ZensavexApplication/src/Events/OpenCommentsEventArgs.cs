/*
 * Carries a pull request's id, external id, title and state to handlers that open its comments,
 * with each value fixed at construction.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Events;

/// <summary>
/// Event args for opening PR comments.
/// </summary>
public sealed class OpenCommentsEventArgs(Guid pullRequestId, string externalId, string title, PullRequestState state = PullRequestState.Open) : EventArgs
{
    public Guid PullRequestId { get; } = pullRequestId;
    public string ExternalId { get; } = externalId;
    public string Title { get; } = title;
    /// <summary>
    /// Open when the caller passes no state.
    /// </summary>
    public PullRequestState State { get; } = state;
}
