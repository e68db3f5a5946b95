using System;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Event payload raised when the user wants to view PR comment threads.
/// </summary>
public sealed class OpenCommentsEventArgs : EventArgs
{
    /// <summary>
    /// State defaults to Open when the caller omits it. All values are set once here and exposed
    /// read-only, so handlers cannot alter the request.
    /// </summary>
    public OpenCommentsEventArgs(Guid pullRequestId, string externalId, string title, PullRequestState state = PullRequestState.Open)
    {
        PullRequestId = pullRequestId;
        ExternalId = externalId;
        Title = title;
        State = state;
    }

    public Guid PullRequestId { get; }
    public string ExternalId { get; }
    public string Title { get; }
    public PullRequestState State { get; }
}
