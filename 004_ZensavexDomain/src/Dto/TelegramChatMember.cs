namespace Zensavex.Domain.Dto;

/// <summary>
/// Projection of <c>getChatMember</c> results; the probe only asks about the bot itself,
/// so Status and the admin capabilities are all the setup flow reads.
/// </summary>
/// <param name="UserId">Id of the member the result describes.</param>
/// <param name="Status">Membership status: <c>creator</c>, <c>administrator</c>, <c>member</c>, <c>restricted</c>, <c>left</c>, or <c>kicked</c>.</param>
/// <param name="CanManageTopics">Admin right to create and edit topics; only meaningful while <see cref="Status"/> is <c>administrator</c>.</param>
public sealed record TelegramChatMember(
    long UserId,
    string Status,
    bool CanManageTopics)
{
    /// <summary>
    /// True when the bot can create and close topics: a group creator always can, an admin
    /// can once topic-management is granted. Everything else is just a member.
    /// </summary>
    public bool MayManageTopics => Status is "creator" || (Status is "administrator" && CanManageTopics);
}
