using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// How a PR ended, for the inbox card's resolution — set only when it did
/// (<see cref="Dto.InboxPrItem.Ending"/> is null while it is still open) and
/// displayed as "<see cref="State"/> by <see cref="ActorLogin"/> <see
/// cref="EndedAt"/>".
/// </summary>
/// <param name="State">How the PR ended.</param>
/// <param name="EndedAt">When it ended.</param>
/// <param name="ActorLogin">Who ended it, or empty when no one is known.</param>
/// <param name="ActorIsMe">Whether <see cref="ActorLogin"/> is one of your own
/// accounts — the presentation layer decides how that reads.</param>
public sealed record InboxPrEnding(
    PullRequestState State,
    DateTime EndedAt,
    string ActorLogin,
    bool ActorIsMe);
