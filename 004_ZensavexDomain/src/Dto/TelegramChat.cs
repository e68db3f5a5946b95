namespace Zensavex.Domain.Dto;

/// <summary>Projection of <c>GetChatResponse.Result</c>; only the fields the setup flow reads.</summary>
/// <param name="Id">Telegram chat id.</param>
/// <param name="Type">Chat type as Telegram reports it: <c>private</c>, <c>group</c>, <c>supergroup</c>, or <c>channel</c>.</param>
/// <param name="Title">Chat title; null for private chats.</param>
/// <param name="IsForum">Whether the chat is a forum with topics enabled.</param>
public sealed record TelegramChat(
    long Id,
    string Type,
    string? Title,
    bool IsForum)
{
    /// <summary>True when the chat is a forum group that topic routing can target.</summary>
    public bool IsForumSupergroup => IsForum && string.Equals(Type, "supergroup", StringComparison.Ordinal);
}
