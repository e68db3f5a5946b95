namespace Zensavex.Domain.Dto;

/// <summary>Identity of the bot behind the configured token; projection of <c>GetMeResponse.Result</c>.</summary>
/// <param name="Id">Telegram user id of the bot account.</param>
/// <param name="Username">Bot username without the leading <c>@</c>; null when Telegram omits it.</param>
/// <param name="FirstName">Display name Telegram reports for the bot.</param>
/// <param name="CanJoinGroups">Whether the bot can be added to groups.</param>
/// <param name="CanReadAllGroupMessages">Whether group privacy mode lets the bot see all messages.</param>
public sealed record TelegramBot(
    long Id,
    string? Username,
    string FirstName,
    bool CanJoinGroups,
    bool CanReadAllGroupMessages);
