using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
///     The links a run's activity card carries: the ticket, the pull/merge requests it opened, its forum topic and any further
///     links.
/// </summary>
/// <param name="Ticket">The ticket the run is about; null when none is.</param>
/// <param name="PullRequests">The pull/merge requests the run opened; empty when none.</param>
/// <param name="Telegram">The forum topic the run's backchannel is on; null before one is.</param>
/// <param name="Other">Further links; empty when none.</param>
public sealed record RunLinks(RunTicketLink? Ticket, ImmutableArray<RunPullRequestLink> PullRequests, RunTelegramLink? Telegram, ImmutableArray<RunExtraLink> Other)
{
    /// <summary>Never default: a missing list, whether passed to the constructor or set, reads as an empty one.</summary>
    public ImmutableArray<RunPullRequestLink> PullRequests { get; init => field = value.OrEmpty(); } = PullRequests.OrEmpty();

    /// <inheritdoc cref="PullRequests" />
    public ImmutableArray<RunExtraLink> Other { get; init => field = value.OrEmpty(); } = Other.OrEmpty();

    /// <summary>A run that carries no link.</summary>
    public static RunLinks Empty { get; } = new(null, [], null, []);
}

/// <summary>
///     The ticket shown on an activity's card: the pointer (connection, key, title, url) plus its status.
/// </summary>
public sealed record RunTicketLink(string Connection, string Key, string Title, string Url, string Status);

/// <summary>
///     A pull/merge request an activity opened: the pointer plus head sha, state and cycle. Repository id, source and target
///     branches and title are optional.
/// </summary>
/// <param name="State">The request's state.</param>
/// <param name="Cycle">The activity's cycle when the link was earned.</param>
/// <param name="SeenCycle">The newest cycle that has seen the request; null when none has.</param>
public sealed record RunPullRequestLink(string Provider, string Repository, string Id, string Url, string HeadSha, string State, int Cycle, Guid? RepositoryId = null, string? SourceBranch = null, string? TargetBranch = null, string? Title = null, int? SeenCycle = null)
{
    /// <summary>Whether the link was earned or last seen at <paramref name="cycle" />.</summary>
    public bool IsOf(int cycle)
    {
        return Cycle == cycle || SeenCycle == cycle;
    }
}

/// <summary>
///     The forum topic the activity's backchannel lives in.
/// </summary>
public sealed record RunTelegramLink(long ChatId, int TopicId, string TopicUrl, bool Closed);
